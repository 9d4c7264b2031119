using System;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    /// <summary>
    /// Separating axis test of two convex polygons.
    /// </summary>
    public static class PolygonCollisions
    {
        /// <summary>
        /// How much longer a move up or down may be and still win over a sideways one, so that an
        /// object resting on two level surfaces slides across the seam between them.
        /// </summary>
        private const Single SeamSlop = 0.02f;

        /// <summary>
        /// True when the polygons overlap or touch. _translation is then the shortest move of A
        /// that separates it from B (a mostly vertical one counted SeamSlop shorter), along an
        /// edge normal turned toward _centerDelta (center of A minus center of B); it is zero
        /// when they only touch or do not meet.
        /// </summary>
        public static Boolean PolygonCollision( Pile< Vector2 > _polygonA, Pile< Vector2 > _edgesA, Pile< Vector2 > _polygonB, Pile< Vector2 > _edgesB, ref Vector2 _centerDelta, out Vector2 _translation )
        {
            _translation = Vector2.Zero;
            Single minimumDistance = Single.MaxValue;
            Single minimumRank = Single.MaxValue;
            Vector2 minimumAxis = Vector2.Zero;
            Int32 edgeCountA = _edgesA.Count;
            Int32 edgeCount = edgeCountA + _edgesB.Count;

            for ( Int32 edgeIndex = 0; edgeIndex < edgeCount; ++edgeIndex )
            {
                Vector2 edge = ( edgeIndex < edgeCountA ) ? _edgesA[ edgeIndex ] : _edgesB[ edgeIndex - edgeCountA ];
                Vector2 axis = Vector2.Normalize( new Vector2( -edge.Y, edge.X ) );

                if ( Vector2.Dot( axis, _centerDelta ) < 0.0f )
                {
                    axis = -axis;
                }

                Single minA, maxA, minB, maxB;
                ProjectPolygon( ref axis, _polygonA, out minA, out maxA );
                ProjectPolygon( ref axis, _polygonB, out minB, out maxB );

                // Moving A along the axis by this much puts it clear of B.
                Single distance = maxB - minA;

                if ( ( distance < 0.0f ) || ( maxA < minB ) )
                {
                    return false;
                }

                Single rank = ( Math.Abs( axis.Y ) > Math.Abs( axis.X ) ) ? distance - SeamSlop : distance;
                if ( rank < minimumRank )
                {
                    minimumRank = rank;
                    minimumDistance = distance;
                    minimumAxis = axis;
                }
            }

            _translation = minimumAxis * minimumDistance;
            return edgeCount > 0;
        }

        private static void ProjectPolygon( ref Vector2 _axis, Pile< Vector2 > _polygon, out Single _min, out Single _max )
        {
            _min = Single.MaxValue;
            _max = Single.MinValue;

            for ( Int32 index = 0; index < _polygon.Count; ++index )
            {
                Single projection = Vector2.Dot( _axis, _polygon[ index ] );
                _min = Math.Min( _min, projection );
                _max = Math.Max( _max, projection );
            }
        }
    }
}
