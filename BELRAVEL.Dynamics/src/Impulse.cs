/*
 * A force per axis, each applied while its own time left, in milliseconds, stays positive.
 * UpdateDynamicsTask counts both timers down every step.
 */
using System;

namespace BELRAVEL.Dynamics
{
    public struct Impulse
    {
        public Single   mForceX;
        public Single   mTimeLeftX;

        public Single   mForceY;
        public Single   mTimeLeftY;

        public void Clear()
        {
            mForceX     = 0.0f;
            mForceY     = 0.0f;
            mTimeLeftX  = 0.0f;
            mTimeLeftY  = 0.0f;
        }

        public static void Zero( ref Impulse _impulse )
        {
            _impulse = new Impulse();

            _impulse.Clear();
        }
    }
}
