using BELRAVEL.Content;

namespace Game.Gameplay
{
    /// <summary>
    /// The gameplay's names for collision bits. Each is a BELRAVEL.Content.CollisionTypes bit or a
    /// union of them; CollisionType holds ushorts because its values are assigned uncast.
    /// </summary>
    internal static class CollisionType
    {
        public const ushort None = (ushort)CollisionTypes.None;
        public const ushort Level = (ushort)CollisionTypes.Environment;
        public const ushort Player = (ushort)(CollisionTypes.PlayerRed | CollisionTypes.PlayerBlue | CollisionTypes.PlayerNoColor |
            CollisionTypes.PlayerAttackRed | CollisionTypes.PlayerAttackBlue);
        public const ushort Enemy = (ushort)(CollisionTypes.EnemyRed | CollisionTypes.EnemyBlue | CollisionTypes.EnemyNoColor);
        public const ushort Pickup = (ushort)CollisionTypes.InteractiveObject;
        public const ushort RedPlayerProjectile = (ushort)CollisionTypes.ProjectileRed;
        public const ushort BluePlayerProjectile = (ushort)CollisionTypes.ProjectileBlue;
    }
}
