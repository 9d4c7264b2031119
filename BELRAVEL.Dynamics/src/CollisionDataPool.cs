/*
 * Preallocates three buffers per collidable slot: a local polygon, a transformed polygon and an
 * edge pile, each with capacity Collidable.MaximumPolygonPoints. All three arrays are indexed by
 * container index. DynamicsScene.CreateCollidable hands slot i the entries at i, so adding
 * collidables later allocates no polygon storage.
 */
using System;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    internal sealed class CollisionDataPool
    {
        public readonly CollisionData[]     mData;
        public readonly CollisionData[]     mTransformedData;
        public readonly Pile< Vector2 >[]   mTransformedEdges;

        public CollisionDataPool( Int32 _maxCollidables )
        {
            mData = new CollisionData[ _maxCollidables ];

            for ( Int32 index = 0; index < mData.Length; ++index )
            {
                mData[ index ] = new CollisionData( Collidable.MaximumPolygonPoints );
            }

            mTransformedData = new CollisionData[ _maxCollidables ];

            for ( Int32 index = 0; index < mTransformedData.Length; ++index )
            {
                mTransformedData[ index ] = new CollisionData( Collidable.MaximumPolygonPoints );
            }

            mTransformedEdges = new Pile< Vector2 >[ _maxCollidables ];

            for ( Int32 index = 0; index < mTransformedEdges.Length; ++index )
            {
                mTransformedEdges[index] = new Pile<Vector2>( Collidable.MaximumPolygonPoints );
            }
        }
    }
}
