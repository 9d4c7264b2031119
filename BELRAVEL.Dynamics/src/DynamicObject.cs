/*
 * A moving body that UpdateDynamicsTask advances from its velocity, impulse, mass and optional
 * gravity.
 */
using System;
using Microsoft.Xna.Framework;
using BELRAVEL.Common;

namespace BELRAVEL.Dynamics
{
    public sealed class DynamicObject : TransformedObject
    {
        public Vector2  mVelocity;
        public Impulse  mImpulse;   // Requires x2 Floats per Axis
        public Single   mMass;      // 1 Float
        public Boolean  mApplyGravity;

        /// <summary>
        /// The internal transform as it was before the latest fixed step. InterpolateObjectStates
        /// blends from it toward mInternalTransform.
        /// </summary>
        internal Transform mPrevInternalTransform;

        private DynamicObject( UInt16 _containerIndex )
            : base ( _containerIndex )
        {
        }


        internal static DynamicObject Create( UInt16 _containerIndex )
        {
            return new DynamicObject( _containerIndex );
        }
    }
}
