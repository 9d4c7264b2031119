/*
 * Overlays every prop state struct at offset zero, so one slot holds whichever kind applies;
 * writing one overwrites the others.
 */
using System.Runtime.InteropServices;

namespace Game.Gameplay.Props
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct PropState
    {
        [FieldOffset(0)] public CannonState mCannon;

        [FieldOffset(0)] public RevolvingPlatformState mRevolvingPlatform;

        [FieldOffset(0)] public TerminalState mTerminal;

        [FieldOffset(0)] public FlagState mFlag;
    }
}
