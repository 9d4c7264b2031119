/*
 * Loading-screen phases applied by MainState.SetLoadingScreenState; Off is the default.
 */
namespace Game
{
    internal enum LoadingScreenState : byte
    {
        Off,
        Loading,
        Done,
    }
}
