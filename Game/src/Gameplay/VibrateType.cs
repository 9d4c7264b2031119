/*
 * Vibration patterns, with None as the default zero value.
 */
namespace Game.Gameplay
{
    internal enum VibrateType : byte
    {
        None,
        LeftToRight,
        RightToLeft,
        Contract,
        Expand,
    }
}
