/*
 * Plain data for a cannon prop: shot timer, interval and velocity, plus energy-flip counters and
 * mode.
 */
using Microsoft.Xna.Framework;

namespace Game.Gameplay.Props
{
    internal struct CannonState
    {
        public float mShootElapsedTime;
        public float mShootInterval;
        public Vector2 mShootVelocity;

        public ushort mEnergyFlipCount;
        public ushort mEnergyFlipInterval;
        public EnergyMode mEnergyMode;
    }
}
