/*
 * Trinket state; Idle and Inactive are aliases of Disabled, value 0.
 */
namespace Game.Gameplay
{
    internal enum TrinketState : byte
    {
        Disabled,
        Enabled,
        PlayerCollected,
        GhostCollected,
        Idle = Disabled,
        Inactive = Disabled,
    }
}
