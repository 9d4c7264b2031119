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
    }
}
