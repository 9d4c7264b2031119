/*
 * Per-behaviour state records for NPCs, overlaid into two explicit-layout unions so that one
 * fixed-size value holds whichever behaviour is current, plus the NPC type enumeration.
 */
using System.Runtime.InteropServices;

namespace Game.Gameplay.NPCs
{
    internal struct BuzzAttackingState
    {
        public bool mStateWasPatrol;
    }

    internal struct ChildMovingToTargetState
    {
        public bool mAtTarget;
        public float mTurnSpeed;
        public float mTarget;
        public float mMoveImpulseForce;
        public float mMoveImpulseTime;
        public float mMaxMoveSpeed;
    }

    internal struct ChildPatrollingState
    {
        public float mTurnSpeed;
        public float mMoveImpulseForce;
        public float mMoveImpulseTime;
        public float mMaxMoveSpeed;
    }

    internal struct DazedState
    {
        public float mElapsedTime;
    }

    internal struct MovingPlatformState
    {
        public float mTravelTime;
        public float mElapsedTravelTime;
        public ushort mDirectionCounter;
        public bool mDirectionIsFlipped;
        public bool mAxisIsX;
        public float mMoveSpeed;
    }

    internal struct MovingToTargetState
    {
        public float mElapsedTime;
        public float mTimeTillNextSpriteEffect;
    }

    internal struct PatrollingState
    {
        public float mElapsedTime;
    }

    /// <summary>
    /// Every member sits at offset 0, so the members share storage: writing one overwrites the
    /// others, and only the member matching the active behaviour holds meaningful data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct NPCChildState
    {
        [FieldOffset(0)]
        public ChildPatrollingState mPatrolling;
        [FieldOffset(0)]
        public ChildMovingToTargetState mMovingToTarget;
        [FieldOffset(0)]
        public BuzzStompingState mStomping;
    }

    /// <summary>
    /// Same overlay as NPCChildState; the union's size is that of its largest member,
    /// MovingPlatformState, which packs three floats, a ushort and two bools.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct NPCState
    {
        [FieldOffset(0)]
        public DazedState mDazed;
        [FieldOffset(0)]
        public MovingToTargetState mMovingToTarget;
        [FieldOffset(0)]
        public PatrollingState mPatrolling;
        [FieldOffset(0)]
        public BuzzAttackingState mBuzzAttacking;
        [FieldOffset(0)]
        public MovingPlatformState mMovingPlatform;
    }

    public enum NPCType : byte
    {
        Herby,
        SuperHerby,
        Troy,
        Other,
    }
}
