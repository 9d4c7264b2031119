/*
 * Owns the preallocated pools of dynamic objects, collidables and attachments, the quad tree, and
 * the engine that steps them. A simulated frame calls PrepareSimulation, then SimulateFixedStep
 * once per fixed step, then EndSimulation with the blend factor; a frame without simulation calls
 * NoSimulationUpdate alone. PrepareSimulation and NoSimulationUpdate both rebuild the work piles,
 * so added or removed objects take part from that call on. Adding a collidable places it and
 * inserts it into the tree at once, while attached collidables are moved and reinserted by each
 * step.
 */
using System;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    public sealed partial class DynamicsScene
    {
        /// <summary>
        /// Length unit. UpdateDynamicsTask scales velocity by Meter when moving objects, so a
        /// velocity of 1 moves 5 units per second.
        /// </summary>
        public const Single Meter = 5;
        public const Single InverseMeter = 1 / Meter;


        private readonly DynamicsEngine      mEngine;

        private readonly QuadTreeNode                   mRootQuadTreeNode;
        private readonly Pile< QuadTreeNode >           mInsertionOperationPile;

        private readonly PreAllocatedContainer< DynamicObject >         mDynamicObjects;

        private readonly PreAllocatedContainer< Collidable >            mCollidables;
        /// <summary>
        /// One collided-with entry per collidable slot, zeroed by PrepareSimulation and read by
        /// GetCollidedWithTypes.
        /// </summary>
        private readonly UInt16[]                                       mCollidables_CollidedWithArray;
        private readonly PreAllocatedContainer< CollidableAttachment >  mCollidableAttachments;
        private readonly CollisionDataPool                              mCollisionDataPool;


        public DynamicsScene( ref DynamicsSceneParams _sceneParams, ref BoundingBox2D _boundingBox, ThreadWorker _coThreadWorker )
        {
            mDynamicObjects = new PreAllocatedContainer< DynamicObject >( DynamicObject.Create, _sceneParams.mMaxDynamicObjects );

            // The pool is created before the collidable container, whose factory CreateCollidable
            // indexes the pool by container index.
            mCollisionDataPool = new CollisionDataPool( _sceneParams.mMaxCollidableObjects );
            mCollidables    = new PreAllocatedContainer< Collidable >( CreateCollidable, _sceneParams.mMaxCollidableObjects );
            mCollidableAttachments = new PreAllocatedContainer< CollidableAttachment >( CollidableAttachment.Create, _sceneParams.mMaxCollidableAttachments );
            mCollidables_CollidedWithArray = new UInt16[ _sceneParams.mMaxCollidableObjects ];

            // The node objects for the whole tree are pooled at four per collidable.
            PreAllocatedContainer< QuadTreeNodeObject > quadTreeNodeObjectContainer = new PreAllocatedContainer< QuadTreeNodeObject >( QuadTreeNodeObject.Create, (UInt16) ( _sceneParams.mMaxCollidableObjects * 4 ) );
            mRootQuadTreeNode   = new QuadTreeNode( ref _boundingBox, quadTreeNodeObjectContainer, (Int32) ( ( _boundingBox.mMaxPoint.X - _boundingBox.mMinPoint.X ) / 100.0f ), (Int32) ( ( _boundingBox.mMaxPoint.Y - _boundingBox.mMinPoint.Y ) / 100.0f ) );

            // The engine is built last because its constructor reads this scene's collidable,
            // dynamic object and attachment containers and its root node.
            mEngine = new DynamicsEngine( this, _coThreadWorker );
            mInsertionOperationPile = new Pile< QuadTreeNode >( 4 * 5 );
        }

        public Int32 DynamicObjectCount
        {
            get
            {
                return mDynamicObjects.GetUsedCount();
            }
        }

        public Int32 CollidableCount
        {
            get
            {
                return mCollidables.GetUsedCount();
            }
        }

        public Int32 CollidableAttachmentCount
        {
            get
            {
                return mCollidableAttachments.GetUsedCount();
            }
        }


        public Boolean AreDynamicObjectsMaxed()
        {
            return mDynamicObjects.IsFull();
        }

        public Boolean AreCollidablesMaxed()
        {
            return mCollidables.IsFull();
        }

        public Boolean AreCollidableAttachmentsMaxed()
        {
            return mCollidableAttachments.IsFull();
        }


        public void SetFixedDeltaTime( ref Single _fixedDeltaTime )
        {
            mEngine.SetFixedDeltaTime( ref _fixedDeltaTime );
        }

        public void NoSimulationUpdate()
        {
            mEngine.BuildWorkPiles();
            mEngine.NonSimulationUpdate();
        }

        public void PrepareSimulation()
        {
            // Cleared at the start of each simulated frame, which drops the values left from the
            // previous frame.
            Array.Clear( mCollidables_CollidedWithArray, 0, mCollidables_CollidedWithArray.Length );
            mEngine.BuildWorkPiles();
        }

        public void SimulateFixedStep()
        {
            mEngine.SimulateFixedStep();
        }

        public void EndSimulation( ref Single _fixedStepAlpha )
        {
            mEngine.InterpolateObjectStates( ref _fixedStepAlpha );
        }



        public void ClearAll()
        {
            mCollidableAttachments.Reset();
            mDynamicObjects.Reset();

            // Each used collidable leaves its quad-tree nodes before the container is reset, while
            // the used flags still mark the live slots. Attachments and dynamic objects need no
            // tree removal here.
            PreAllocatedContainer< Collidable > collidables = mCollidables;
            Collidable[] objects = collidables.mObjects;
            for ( Int32 index = 0; index < objects.Length; ++index )
            {
                if ( collidables.mUsedList[ index ] )
                {
                    objects[ index ].RemoveFromQuadTree();
                }
            }
            collidables.Reset();
        }

        public DynamicObject AddDynamicObject( Boolean _applyGravity, Single _mass, ref Transform _initialTransform )
        {
            DynamicObject dynamicObject = mDynamicObjects.GetFreeObject();
            // All three transforms start at the initial placement, so display and interpolation
            // begin there before any step runs.
            dynamicObject.mInternalTransform     = _initialTransform;
            dynamicObject.mDisplayTransform      = _initialTransform;
            dynamicObject.mPrevInternalTransform = _initialTransform;
            dynamicObject.mVelocity				 = Vector2.Zero;
            dynamicObject.mImpulse.Clear();
            dynamicObject.mMass					 = _mass;
            dynamicObject.mApplyGravity          = _applyGravity;
            return dynamicObject;
        }

        public Collidable AddCollidable( UInt16 _collisionType, UInt16 _collidesWithTypes, CollisionResponseType _responseType, Vector2[] _collisionPolygon, ref Transform _initialTransform )
        {
            Collidable collidable = mCollidables.GetFreeObject();
            collidable.mCollisionType = _collisionType;
            collidable.mCollidesWithTypes = _collidesWithTypes;
            collidable.mResponseType = _responseType;
            // Order matters here: the local polygon must be set before it is transformed, and
            // insertion reads the transformed bounding box.
            collidable.SetCollisionData( _collisionPolygon );
            collidable.UpdateCollisionData( ref _initialTransform );
            InsertCollidableIntoTree( collidable );


            return collidable;
        }

        public CollidableAttachment AttachCollidable( Collidable _collidable, TransformedObject _transformedObject )
        {
            // The attachment joins the work from the next BuildWorkPiles on, and from then each
            // step moves the collidable with the object.
            CollidableAttachment attachment = mCollidableAttachments.GetFreeObject();
            attachment.mCollidable = _collidable;
            attachment.mTransformedObject = _transformedObject;
            return attachment;
        }


        public void Remove( DynamicObject _dynamicObject )
        {
            // The engine keeps the work pile from the last BuildWorkPiles, so the freed object
            // drops out of stepping at the next PrepareSimulation or NoSimulationUpdate.
            mDynamicObjects.FreeObject( _dynamicObject.mContainerIndex );
        }

        public void Remove( Collidable _collidable )
        {
            mCollidables.FreeObject( _collidable.mContainerIndex );
            _collidable.RemoveFromQuadTree();
        }

        public void DetachCollidable( CollidableAttachment _attachment )
        {
            // Only the attachment slot is freed. The collidable stays in the scene and in the tree
            // at its last placement.
            mCollidableAttachments.FreeObject( _attachment.mContainerIndex );
        }


        public void ReinsertCollidable( Collidable _collidable, ref Transform _transform )
        {
            // Removal goes through the stored node objects, not the box. Insertion needs the box
            // that UpdateCollisionData rebuilds, so the update must come before the insert.
            _collidable.RemoveFromQuadTree();
            _collidable.UpdateCollisionData( ref _transform );
            InsertCollidableIntoTree( _collidable );
        }

        public UInt16 GetCollidedWithTypes( Collidable _collidable )
        {
           // Indexed by container index, so the value belongs to whichever collidable holds that
           // slot now.
           return mCollidables_CollidedWithArray[ _collidable.mContainerIndex ];
        }


        private void InsertCollidableIntoTree( Collidable _collidable )
        {
            // Uses the transformed bounding box, which must therefore be current. The nodes the
            // collidable lands in are recorded in its own node pile.
            mRootQuadTreeNode.InsertObjectIntoTree( _collidable.mContainerIndex, ref _collidable.mTransformedBoundingBox, _collidable.mQuadTreeNodes, mInsertionOperationPile );
        }

        /// <summary>
        /// Factory for the collidable container. Slot i gets the pool's buffers at i, so the
        /// buffers stay tied to the slot when it is freed and reused.
        /// </summary>
        private Collidable CreateCollidable( UInt16 _containerIndex )
        {
            return new Collidable( _containerIndex, mCollisionDataPool.mData[ _containerIndex ], mCollisionDataPool.mTransformedData[ _containerIndex ], mCollisionDataPool.mTransformedEdges[ _containerIndex ] );
        }
    }
}
