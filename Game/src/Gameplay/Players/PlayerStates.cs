/*
 * State records for player behaviours and animation controllers, together with the action list and
 * the bit flags that disable actions.
 */
using System;
using System.Runtime.InteropServices;

namespace Game.Gameplay.Players
{
    internal struct AbsorbingState
    {
        public bool mBlendIn;
    }

    /// <summary>
    /// Each flag equals 1 shifted by the matching Actions value: Actions.DashLeft is 5, so DashLeft
    /// is 1 &lt;&lt; 5 = 32. None is 1 &lt;&lt; 0 = 1, not 0.
    /// </summary>
    [Flags]
    internal enum ActionDisabledFlags : ushort
    {
        None = 1,
        Jump = 2,
        MoveLeft = 4,
        MoveRight = 8,
        SwitchEnergyMode = 16,
        DashLeft = 32,
        DashRight = 64,
        Absorb = 128,
        Misc = 256,
        Jumping = Jump,
        ChangeEnergy = SwitchEnergyMode,
        /// <summary>
        /// Set while absorbing and cleared by a dash; no action's bit, so nothing re-enables it.
        /// </summary>
        NoMovement = 512,
    }

    /// <summary>
    /// ActionsEnd follows the last real action. The aliases share values (ChangeEnergy is
    /// SwitchEnergyMode, OnlyDash is Absorb, Kill is Misc), so a switch cannot list both names of a
    /// pair.
    /// </summary>
    internal enum Actions : byte
    {
        None,
        Jump,
        MoveLeft,
        MoveRight,
        SwitchEnergyMode,
        DashLeft,
        DashRight,
        Absorb,
        Misc,
        ActionsEnd,
        ChangeEnergy = SwitchEnergyMode,
        OnlyDash = Absorb,
        Kill = Misc,
    }

    /// <summary>
    /// The delay and move controller states overlay at offset 0; only the active controller's
    /// member is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct AnimationControllerState
    {
        [FieldOffset(0)]
        public QueueAnimationControllerState mDelay;
        [FieldOffset(0)]
        public MoveAnimationControllerState mMove;
    }

    internal struct CrashingState
    {
        public float mElapsedTime;
    }

    internal struct DashingState
    {
        public Actions mDashAction;
        public float mTimeTillNextSpriteEffect;
        public float mDashTime;
    }

    internal struct FallingState
    {
        public float mMaxVelocityY;
    }

    internal interface IAnimationController
    {
        void Update(Player _player, ref float _deltaTime);
    }

    internal struct MoveAnimationControllerState
    {
        public float mFootStepDelay;
    }

    internal struct MovingState
    {
        public float mPreviousSpeed;
        public bool mFromFallingState;
    }
}
