namespace Game.Gameplay.Players
{
    /// <summary>
    ///     Animations the player can undergo.
    /// </summary>
    internal enum PlayerAnimations : byte
    {
        /// <summary>
        /// Backed by byte, so at most 256 animations; the declaration order fixes each value, so
        /// append new entries at the end.
        /// </summary>
        Idle,
        IdleToRunStartLeft,
        IdleToRunStartRight,
        RunStart,
        Run,
        RunToFallLeft,
        RunToFallRight,
        RunToIdleLeft,
        RunToIdleRight,
        RunStartToFallLeft,
        RunStartToFallRight,
        Fall,
        Jump,
        JumpToFall,
        Dash,
        DashToFall,
        Absorb,
        HeadScratch,
        Celebrate,
        Falling = Fall,
        AirDash = DashToFall,
        OneShotCelebrate = Celebrate
    }

    /// <summary>
    /// Player clip indices under the names the state agents pass uncast to PlayClip and
    /// QueueAnimationController.Control; each is a PlayerAnimations value.
    /// </summary>
    internal static class AnimationClipName
    {
        public const ushort Idle = (ushort)PlayerAnimations.Idle;
        public const ushort JumpStart = (ushort)PlayerAnimations.Jump;
        public const ushort JumpToFall = (ushort)PlayerAnimations.JumpToFall;
        public const ushort JumpFalling = (ushort)PlayerAnimations.Fall;
        public const ushort Revive = (ushort)PlayerAnimations.Fall;
    }
}
