/*
 * Menu outcome stored in a byte; Open is an alias with the same value as None.
 */
namespace Game
{
    internal enum GameMenuResult : byte
    {
        None,
        Confirm,
        Cancel,
        Open = None,
    }
}
