/*
 * Holds one polygon's points in a fixed-capacity pile together with its center, and serves as
 * either the local or the transformed shape of a collidable.
 */
using System;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    internal sealed class CollisionData
    {
        public readonly Pile< Vector2 > mPolygon;
        internal Vector2 mPolygonCenter;

        public CollisionData( Int32 _maxPolygonPoints )
        {
            mPolygon    = new Pile< Vector2 >( _maxPolygonPoints );
        }
    }
}
