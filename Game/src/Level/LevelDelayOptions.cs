/*
 * Combinable bit flags. All sets the three defined bits (1 | 2 | 4 = 7).
 */
using System;

namespace Game.Level
{
    [Flags]
    internal enum LevelDelayOptions : byte
    {
        None = 0,
        UpdateEffects = 1 << 0,
        UpdateCameras = 1 << 1,
        ShowHUD = 1 << 2,
        All = UpdateEffects | UpdateCameras | ShowHUD
    }
}
