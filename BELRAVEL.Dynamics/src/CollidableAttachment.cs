/*
 * Links a collidable to a transformed object. During each fixed step the collidable's shape is
 * recomputed from that object's internal transform and then reinserted into the quad tree.
 */
using System;
using BELRAVEL.Common;

namespace BELRAVEL.Dynamics
{
    public sealed class CollidableAttachment : ContainedObject
    {
        internal TransformedObject  mTransformedObject;
        internal Collidable         mCollidable;

        private CollidableAttachment( UInt16 _containerIndex )
            : base( _containerIndex )
        {
        }

        internal static CollidableAttachment Create( UInt16 _containerIndex )
        {
            return new CollidableAttachment( _containerIndex );
        }
    }
}
