/*
 * Flags that mark finished playback; each Complete name aliases its Finished bit, so both names
 * combine the same way.
 */
using System;

namespace Game.Gameplay
{
    [Flags]
    internal enum GameplayInputStates : byte
    {
        None = 0,
        ReplayFinished = 1,
        GhostFinished = 2,
        PlayerPlaybackComplete = ReplayFinished,
        GhostPlaybackComplete = GhostFinished,
    }
}
