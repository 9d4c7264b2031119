/*
 * Holds one collision shape: a local polygon, a transformed copy with its edges and bounding box,
 * the collision bit masks and response kind, and the quad-tree node objects the shape occupies.
 * SetCollisionData loads the local polygon and its vertex-average center. UpdateCollisionData then
 * places that polygon by a transform and rebuilds every derived value, so it must run before the
 * box is used for tree insertion or overlap tests. The polygon and edge buffers arrive through the
 * constructor, and the collidable allocates only its own node pile.
 */
using System;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    public sealed class Collidable : ContainedObject
    {
        /// <summary>
        /// CollisionDataPool sizes every local, transformed and edge pile with this value.
        /// </summary>
        public const int MaximumPolygonPoints = 10;

        /// <summary>
        /// Bit mask of this collidable's own type. A pair is tested when either side's type shares
        /// a bit with the other side's mCollidesWithTypes, so interest from one side is enough.
        /// </summary>
        public ushort mCollisionType;
        public ushort mCollidesWithTypes;
        public CollisionResponseType mResponseType;

        internal readonly CollisionData mCollisionData;
        internal readonly CollisionData mTransformedData;
        internal readonly Pile< Vector2 > mTransformedEdges;
        internal BoundingBox2D mTransformedBoundingBox;
        /// <summary>
        /// Node objects for every tree node this collidable sits in. Insertion fills this pile and
        /// RemoveFromQuadTree empties it.
        /// </summary>
        internal readonly Pile< QuadTreeNodeObject > mQuadTreeNodes;

        internal Collidable( UInt16 _containerIndex, CollisionData _collisionData, CollisionData _transformedCollisionData, Pile< Vector2 > _transformedEdges )
            : base( _containerIndex )
        {
            mCollisionData      = _collisionData;
            mTransformedData    = _transformedCollisionData;
            mTransformedEdges   = _transformedEdges;

            mQuadTreeNodes  = new Pile< QuadTreeNodeObject >( 16 );
        }

        /// <summary>
        /// Returns a new array of the local, untransformed points, so changes to it do not reach
        /// the stored polygon.
        /// </summary>
        public Vector2[] GetCollisionData()
        {
            Pile< Vector2 >     collisionArray = mCollisionData.mPolygon;
            Vector2[]           copyArray = new Vector2[ collisionArray.Count ];

            for ( Int32 index = 0; index < collisionArray.Count; ++index )
            {
                copyArray[ index ] = collisionArray[ index ];
            }

            return copyArray;
        }

        internal void RemoveFromQuadTree()
        {
            Int32                   count = mQuadTreeNodes.Count;
            QuadTreeNodeObject[]    objects = mQuadTreeNodes.mObjects;

            for ( Int32 objectIndex = 0; objectIndex < count; ++objectIndex )
            {
                // Each node object is taken out of its tree node, and its slot is then nulled so
                // the backing array no longer refers to it.
                objects[ objectIndex ].Remove();
                objects[ objectIndex ] = null;
            }

            mQuadTreeNodes.Clear();
        }

        /// <summary>
        /// Replaces the local polygon point by point and recomputes its center. The transformed
        /// data stays as it was until UpdateCollisionData runs.
        /// </summary>
        internal void SetCollisionData( Vector2[] _collisionData )
        {
            Pile< Vector2 > collisionArray = mCollisionData.mPolygon;
            collisionArray.Clear();

            for ( UInt32 index = 0; index < _collisionData.Length; ++index )
            {
                collisionArray.Push( ref _collisionData[ index ] );
            }

            PolygonCenter( collisionArray, out mCollisionData.mPolygonCenter );
        }

        /// <summary>
        /// Places the local polygon by _transform (scale, the turn about Z, then translation)
        /// and rebuilds the transformed center, edges and bounding box from it. A model turned
        /// about Y to face left or right keeps its outline in the plane.
        /// </summary>
        internal void UpdateCollisionData( ref Transform _transform )
        {
            Pile< Vector2 > polygon = mCollisionData.mPolygon;
            Pile< Vector2 > transformedPolygon = mTransformedData.mPolygon;
            transformedPolygon.Clear();
            mTransformedEdges.Clear();
            // Starting min at MaxValue and max at MinValue lets the first point set both corners.
            // An empty polygon leaves the box inverted.
            mTransformedBoundingBox.mMinPoint = new Vector2( Single.MaxValue );
            mTransformedBoundingBox.mMaxPoint = new Vector2( Single.MinValue );
            // Only the Z and W parts of the orientation are kept. For example, (0,1,0,0), a half
            // turn about Y, has length zero and falls back to Identity, while (0,0,0.7071,0.7071)
            // stays a quarter turn about Z.
            Quaternion turnAboutZ = new Quaternion( 0.0f, 0.0f, _transform.mOrientation.Z, _transform.mOrientation.W );
            turnAboutZ = ( turnAboutZ.LengthSquared() > 0.0f ) ? Quaternion.Normalize( turnAboutZ ) : Quaternion.Identity;

            for ( Int32 index = 0; index < polygon.Count; ++index )
            {
                Vector2 point = TransformPoint( polygon[ index ], ref _transform, ref turnAboutZ );
                transformedPolygon.Push( ref point );
                Vector2.Min( ref mTransformedBoundingBox.mMinPoint, ref point, out mTransformedBoundingBox.mMinPoint );
                Vector2.Max( ref mTransformedBoundingBox.mMaxPoint, ref point, out mTransformedBoundingBox.mMaxPoint );
            }

            for ( Int32 index = 0; index < transformedPolygon.Count; ++index )
            {
                // Edge i runs from point i to point i+1, and the modulo closes the outline, so a
                // triangle yields three edges.
                Vector2 edge = transformedPolygon[ ( index + 1 ) % transformedPolygon.Count ] - transformedPolygon[ index ];
                mTransformedEdges.Push( ref edge );
            }

            // The center goes through the same transform. Because scale, turn and translation are
            // affine, this matches the average of the transformed points.
            mTransformedData.mPolygonCenter = TransformPoint( mCollisionData.mPolygonCenter, ref _transform, ref turnAboutZ );
        }

        private static Vector2 TransformPoint( Vector2 _point, ref Transform _transform, ref Quaternion _turnAboutZ )
        {
            // Scale is applied equally to X and Y, and the Z part of the translation is dropped.
            Vector3 point = new Vector3( _point.X * _transform.mScale, _point.Y * _transform.mScale, 0.0f );
            Vector3.Transform( ref point, ref _turnAboutZ, out point );
            return new Vector2( point.X + _transform.mTranslation.X, point.Y + _transform.mTranslation.Y );
        }

        /// <summary>
        /// Averages the vertices rather than taking the area centroid, so (0,0), (2,0), (2,2),
        /// (0,2) give (1,1). With zero points the division is 0/0, so the center is NaN.
        /// </summary>
        private static unsafe void PolygonCenter( Pile< Vector2 > _polygon, out Vector2 _center )
        {
            fixed ( Vector2* polygonPtr = ( _polygon.mObjects ) )
            {
                Single polygonCenterX = 0.0f;
                Single polygonCenterY = 0.0f;
                Int32 count = _polygon.Count;

                for ( Int32 index = 0; index < count; ++index )
                {
                    Vector2* vertexPtr = polygonPtr + index;
                    polygonCenterX += vertexPtr->X;
                    polygonCenterY += vertexPtr->Y;
                }

                Single countAsFloat = count;
                _center = new Vector2( polygonCenterX / countAsFloat, polygonCenterY / countAsFloat );
            }
        }
    }
}
