/*
 * Counts frames per one-second window: call Update once per frame with that frame's elapsed time,
 * and CurrentFPS gives the count of the last completed window, or 0 until the first one completes.
 */
using System;

namespace BELRAVEL.Framework
{
    internal sealed class FPSCounter
    {
        private int mFrameCount;
        private int mCurrentFPS;
        private TimeSpan mTotalElapsedTime;
        private TimeSpan mOneSecond;

        public int CurrentFPS
        {
            get { return mCurrentFPS; }
        }

        public FPSCounter()
        {
            mTotalElapsedTime = TimeSpan.Zero;
            mOneSecond = TimeSpan.FromSeconds(1.0);
            mFrameCount = 0;
        }

        public void Update(TimeSpan _elapsedTime)
        {
            mTotalElapsedTime += _elapsedTime;

            // Subtracting one second instead of zeroing keeps the overshoot, so a 1.02 s total
            // leaves 0.02 s toward the next window. The frame that closes a window is counted in
            // the new one, because the increment comes after the reset.
            if (mTotalElapsedTime >= mOneSecond)
            {
                mCurrentFPS = mFrameCount;
                mFrameCount = 0;
                mTotalElapsedTime -= mOneSecond;
            }

            mFrameCount++;
        }
    }
}
