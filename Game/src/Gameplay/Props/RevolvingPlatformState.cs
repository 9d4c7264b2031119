/*
 * Revolving platform data: a state index, up, down and shake durations, and elapsed time.
 */
namespace Game.Gameplay.Props
{
    internal struct RevolvingPlatformState
    {
        public ushort mCurrentState;
        public float mUpTime;
        public float mDownTime;
        public float mShakeTime;
        public float mElapsedStateTime;
    }
}
