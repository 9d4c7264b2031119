/*
 * Byte-sized animation identifiers numbered from zero in declaration order. The last three names
 * alias existing members and add no new values.
 */
namespace Game.Gameplay.Players
{
    /// <summary>
    ///     Animations the player can undergo.
    /// </summary>
    internal enum PlayerAnimations : byte
    {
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
        /// <summary>
        /// Falling shares Fall's value (11), so the two compare equal and cannot be told apart.
        /// </summary>
        Falling = Fall,
        AirDash = DashToFall,
        OneShotCelebrate = Celebrate
    }
}
