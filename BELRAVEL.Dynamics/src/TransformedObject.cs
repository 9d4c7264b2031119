/*
 * Base for objects with two transforms. The simulation moves mInternalTransform and attached
 * collision shapes follow it, while mDisplayTransform is set from it directly or by interpolation.
 */
using System;
using BELRAVEL.Common;

namespace BELRAVEL.Dynamics
{
    public class TransformedObject : ContainedObject
    {
        public Transform mDisplayTransform;
        public Transform mInternalTransform;

        public TransformedObject( UInt16 _containerIndex )
            : base( _containerIndex )
        {

        }

        public static void CopyTransforms( TransformedObject _from, TransformedObject _to )
        {
            _to.mInternalTransform = _from.mInternalTransform;
            _to.mDisplayTransform = _from.mDisplayTransform;
        }
    }
}
