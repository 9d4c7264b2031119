using System.Runtime.InteropServices;

namespace Game.Gameplay.Players
{
    /// <summary>
    ///     The action the player is undergoing
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PlayerState
    {
        /// <summary>
        /// All members share offset zero, so writing one action's state overwrites the others; read
        /// only the one matching the current action.
        /// </summary>
        [FieldOffset(0)] public MovingState mMoving;

        [FieldOffset(0)] public FallingState mFalling;

        [FieldOffset(0)] public DashingState mDashing;

        [FieldOffset(0)] public AbsorbingState mAbsorbing;

        [FieldOffset(0)] public StunnedState mStunned;

        [FieldOffset(0)] public CrashingState mCrashing;
    }

    /// <summary>
    ///     Data that the Player entity will have based on type..
    /// </summary>
    internal enum PlayerTypes : byte
    {
        /// <summary>
        /// None is the default value of a zeroed PlayerTypes.
        /// </summary>
        None,
        Human,
        Ghost
    }

    /// <summary>
    /// mClipIndex is a ushort, so clip indices run from 0 to 65535.
    /// </summary>
    internal struct QueueAnimationControllerState
    {
        public ushort mClipIndex;
        public bool mLoop;
        public float mPercentDelta;
        public float mBlendInTime;
    }

    internal struct StunnedState
    {
        public float mElapsedTime;
    }
}
