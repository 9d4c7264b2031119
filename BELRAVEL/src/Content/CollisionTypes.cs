/*
 * Defines collision categories as one bit each in a 16-bit flags enum, plus shift amounts that
 * locate the red entry of each colour family.
 */
using System;
using Microsoft.Xna.Framework.Content;

namespace BELRAVEL.Content
{
    [Flags]
    public enum CollisionTypes : ushort
    {
        None = 0,
        Environment = 1 << 0, 
        PlayerRed = 1 << 1, 
        PlayerBlue = 1 << 2,
        PlayerNoColor = 1 << 3,
        PlayerAttackRed = 1 << 4,
        PlayerAttackBlue = 1 << 5,
        EnemyRed = 1 << 6,
        EnemyBlue = 1 << 7,
        EnemyNoColor = 1 << 8,
        EnemyAttack = 1 << 9,
        ProjectileRed = 1 << 10,
        ProjectileBlue = 1 << 11,
        AbsorbSphere = 1 << 12,
        InteractiveObject = 1 << 13,
        Ghost = 1 << 14,
        UnsafeEnvironment = 1 << 15,

        // Names the game code uses for the bits above.
        RedEnergy = ProjectileRed,
        /// <summary>
        /// These aliases add no bits, so a mask holding RedEnergy is identical to one holding
        /// ProjectileRed.
        /// </summary>
        CyanEnergy = ProjectileBlue,
        Shield = AbsorbSphere,
        /// <summary>
        /// This alias shares bit 15 with UnsafeEnvironment, so the two cannot be told apart in a
        /// mask.
        /// </summary>
        AllHorizontalAndTop = UnsafeEnvironment
    }

    public static class CollisionTypeBases
    {
        /// <summary>
        /// These are shift amounts, not masks: 1 &lt;&lt; PlayerColor is PlayerRed, 1 &lt;&lt;
        /// (PlayerColor + 1) is PlayerBlue, and 1 &lt;&lt; (EnemyColor + 2) is EnemyNoColor.
        /// </summary>
        public const int PlayerColor = 1;
        public const int PlayerAttackColor = 4;
        public const int EnemyColor = 6;
        public const int ProjectileColor = 10;
    }
}
