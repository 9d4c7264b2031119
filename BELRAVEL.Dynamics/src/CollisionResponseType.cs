namespace BELRAVEL.Dynamics
{
    /// <summary>
    /// Stored in a byte to keep collidables and collision results small.
    /// </summary>
    public enum CollisionResponseType : byte
    {
        Normal = 0,
        Static,
        NoResponse,

        // Names the game code uses for the three responses above.
        Bounce = Normal,
        Collide = Normal,
        Block = Static,
        Immovable = Static,
        Intersecting = NoResponse,
        Passthrough = NoResponse,
        Trigger = NoResponse,
        LocalObject = NoResponse,
    }
}
