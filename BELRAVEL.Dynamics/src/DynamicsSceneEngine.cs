/*
 * Runs one fixed physics step over the scene in phases, splitting each phase between the calling
 * thread and a co-thread worker. Each task pair shares one work pile: task A takes even indices
 * and task B odd ones, B is enqueued, A runs here, and Synchronize closes the phase. A step moves
 * dynamic objects and recomputes attached collidables from their objects' internal transforms. It
 * then reinserts those collidables into the quad tree, gathers candidate pairs from leaf nodes,
 * tests them for polygon overlap and runs the response tasks. Work piles are snapshots taken by
 * BuildWorkPiles.
 */
using System;
using System.Collections.Generic;
using BELRAVEL.Common;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Dynamics
{
    public sealed partial class DynamicsScene
    {
        private partial class DynamicsEngine
        {
            private readonly DynamicsScene          mScene;

            private readonly ThreadWorker           mCoThreadWorker;

            /// <summary>
            /// Leaf nodes gathered once when the engine is built. CheckCollisions walks only these.
            /// </summary>
            private readonly List< QuadTreeNode >   mLeafNodes;

            private readonly Pile< DynamicObject >              mDynamicObjects_WorkPile;
            private readonly Pile< CollidableAttachment >       mCollidableAttachments_WorkPile;

            /// <summary>
            /// One flag per unordered collidable pair, indexed by GetIndexForPair, so a pair found
            /// in several leaves is queued once per step.
            /// </summary>
            private readonly Boolean[]                          mIsPairCheckedArray;
            /// <summary>
            /// Pairs to test this step. Both check tasks read this list, each taking every second
            /// entry.
            /// </summary>
            private readonly PreAllocatedPile< CollisionTestPair >  mCollisionTestPairs;
            /// <summary>
            /// Pairs that actually overlap, filled by both check tasks at once through
            /// ThreadSafePush.
            /// </summary>
            private readonly Pile< CollidedPair >               mCollidedPairs;

            /// <summary>
            /// One translation slot per collidable container index, shared by both response tasks.
            /// </summary>
            private readonly Vector2[] mCollidables_CollisionTranslationArray;

            private readonly UpdateDynamicsTask             mUpdateDynamicsTaskA;
            private readonly UpdateDynamicsTask             mUpdateDynamicsTaskB;
            private readonly UpdateCollisionDataTask        mUpdateCollisionDataTaskA;
            private readonly UpdateCollisionDataTask        mUpdateCollisionDataTaskB;
            private readonly CheckForCollisionsTask         mCheckForCollisionsTaskA;
            private readonly CheckForCollisionsTask         mCheckForCollisionsTaskB;
            private readonly CollisionResponseTask          mCollisionResponseTaskA;
            private readonly CollisionResponseTask          mCollisionResponseTaskB;

            /// <summary>
            /// Equal to 2n, where n is the container size. GetIndexForPair uses it in its
            /// triangular formula.
            /// </summary>
            private readonly Int32 mCollidablesX2;

            /// <summary>
            /// Copied into the dynamics and response tasks at the start of each phase that uses it.
            /// </summary>
            private Single      mGravitationalAccel = 9.8f;

            public DynamicsEngine( DynamicsScene _scene, ThreadWorker _coThreadWorker )
            {
                mCoThreadWorker = _coThreadWorker;
                mScene          = _scene;

                // For n slots there are n(n-1)/2 unordered pairs. With n = 5, the last index is 4,
                // which gives (16 + 4) / 2 = 10.
                Int32 lastCollidableIndex = _scene.mCollidables.mObjects.Length - 1;
                Int32 maxCollisionPairs = ( lastCollidableIndex * lastCollidableIndex + lastCollidableIndex ) / 2;

                mIsPairCheckedArray     = new Boolean[ maxCollisionPairs ];
                mCollidablesX2          = _scene.mCollidables.mObjects.Length * 2;
                mCollisionTestPairs     = PreAllocatedPileNoParameters< CollisionTestPair >.Create( maxCollisionPairs );
                mCollidedPairs          = new Pile< CollidedPair >( maxCollisionPairs );
                mCollidables_CollisionTranslationArray = new Vector2[ _scene.mCollidables.mObjects.Length ];

                mDynamicObjects_WorkPile        = new Pile< DynamicObject >( _scene.mDynamicObjects.mObjects.Length );
                mCollidableAttachments_WorkPile = new Pile< CollidableAttachment >( _scene.mCollidableAttachments.mObjects.Length );

                mLeafNodes          = new List< QuadTreeNode >();
                BuildLeafNodeList( _scene.mRootQuadTreeNode, mLeafNodes );

                // The 0 and 1 are start offsets. With a stride of 2, task A handles even entries
                // and task B odd ones, so the two never touch the same entry.
                mUpdateDynamicsTaskA        = new UpdateDynamicsTask( mDynamicObjects_WorkPile, 0 );
                mUpdateDynamicsTaskB        = new UpdateDynamicsTask( mDynamicObjects_WorkPile, 1 );
                mUpdateCollisionDataTaskA   = new UpdateCollisionDataTask( mCollidableAttachments_WorkPile, 0 );
                mUpdateCollisionDataTaskB   = new UpdateCollisionDataTask( mCollidableAttachments_WorkPile, 1 );
                mCheckForCollisionsTaskA    = new CheckForCollisionsTask( _scene.mCollidables.mObjects, mCollisionTestPairs, mCollidedPairs, 0 );
                mCheckForCollisionsTaskB    = new CheckForCollisionsTask( _scene.mCollidables.mObjects, mCollisionTestPairs, mCollidedPairs, 1 );
                mCollisionResponseTaskA     = new CollisionResponseTask( mCollidableAttachments_WorkPile, mCollidables_CollisionTranslationArray, 0 );
                mCollisionResponseTaskB     = new CollisionResponseTask( mCollidableAttachments_WorkPile, mCollidables_CollisionTranslationArray, 1 );

                Single meter = DynamicsScene.Meter;
                SetFixedDeltaTime( ref meter );
            }

            /// <summary>
            /// Only the dynamics and response tasks take the step length. The collision tasks do
            /// not use it.
            /// </summary>
            public void SetFixedDeltaTime( ref Single _fixedDeltaTime )
            {
                mUpdateDynamicsTaskA.mFixedDeltaTime    = _fixedDeltaTime;
                mUpdateDynamicsTaskB.mFixedDeltaTime    = _fixedDeltaTime;
                mCollisionResponseTaskA.mFixedDeltaTime = _fixedDeltaTime;
                mCollisionResponseTaskB.mFixedDeltaTime = _fixedDeltaTime;
            }

            public unsafe void BuildWorkPiles()
            {
                // Gathers the used slots of each container in index order, and later phases work
                // only on these snapshots.
                Pile< DynamicObject > dynamicObjectsWorkPile = mDynamicObjects_WorkPile;
                PreAllocatedContainer< DynamicObject > dynamicObjectsContainer = mScene.mDynamicObjects;
                DynamicObject[] dynamicObjects = dynamicObjectsContainer.mObjects;

                dynamicObjectsWorkPile.Clear();

                fixed ( Boolean* usedListPtr = ( dynamicObjectsContainer.mUsedList ) )
                {
                    for ( Int32 index = 0; index < dynamicObjects.Length; ++index )
                    {
                        if ( usedListPtr[ index ] )
                        {
                            dynamicObjectsWorkPile.Push( dynamicObjects[ index ] );
                        }
                    }
                }

                Pile< CollidableAttachment > collidableAttachmentWorkPile = mCollidableAttachments_WorkPile;
                PreAllocatedContainer< CollidableAttachment > collidableAttachmentContainer = mScene.mCollidableAttachments;
                CollidableAttachment[] collidableAttachments = collidableAttachmentContainer.mObjects;

                collidableAttachmentWorkPile.Clear();

                fixed ( Boolean* usedListPtr = ( collidableAttachmentContainer.mUsedList ) )
                {
                    for ( Int32 index = 0; index < collidableAttachments.Length; ++index )
                    {
                        if ( usedListPtr[ index ] )
                        {
                            collidableAttachmentWorkPile.Push( collidableAttachments[ index ] );
                        }
                    }
                }
            }

            public void NonSimulationUpdate()
            {
                Int32 updateCount = mDynamicObjects_WorkPile.Count;
                for ( Int32 index = 0; index < updateCount; ++index )
                {
                    DynamicObject dynamicObject = mDynamicObjects_WorkPile[ index ];
                    // Shows the simulation state directly, with no blending between steps.
                    dynamicObject.mDisplayTransform = dynamicObject.mInternalTransform;
                }
            }

            public void SimulateFixedStep()
            {
                ThreadWorker coThreadWorker = mCoThreadWorker;
                Profiler     profiler = Singleton< Profiler >.GetInstance();

                using ( ProfileTag simulateOperationTag = profiler.OpenTag( "SimulateFixedStep" ) )
                {
                    using ( ProfileTag updateObjectsTag = profiler.OpenTag( "UpdateDynamics" ) )
                    {
                        // Gravity is copied in before the co-thread task is enqueued, so both
                        // halves use the same value.
                        mUpdateDynamicsTaskA.mGravitationalAccel = mGravitationalAccel;
                        mUpdateDynamicsTaskB.mGravitationalAccel = mGravitationalAccel;
                        // B is enqueued before A executes so that both halves run at once.
                        // Synchronize then ends the phase.
                        coThreadWorker.EnqueueTask( mUpdateDynamicsTaskB );
                        mUpdateDynamicsTaskA.Execute();
                        coThreadWorker.Synchronize();
                    }


                    using ( ProfileTag collisionUpdateDataTag = profiler.OpenTag( "UpdateCollisionData" ) )
                    {
                        // Runs after the dynamics phase, so each collidable is rebuilt from the
                        // transform that was just moved.
                        coThreadWorker.EnqueueTask( mUpdateCollisionDataTaskB );
                        mUpdateCollisionDataTaskA.Execute();
                        coThreadWorker.Synchronize();
                    }


                    // Reinsertion runs on this thread alone, since every insertion goes through
                    // the scene's single mInsertionOperationPile. It must finish before
                    // CheckCollisions reads the leaf nodes.
                    Pile< CollidableAttachment > workPile = mCollidableAttachments_WorkPile;
                    Int32 count = workPile.Count;
                    for ( Int32 index = 0; index < count; ++index )
                    {
                        Collidable collidable = workPile[ index ].mCollidable;
                        collidable.RemoveFromQuadTree();
                        mScene.InsertCollidableIntoTree( collidable );
                    }


                    using ( ProfileTag collisionTestsTag = profiler.OpenTag( "CheckCollisions" ) )
                    {
                        CheckCollisions();
                    }


                    using ( ProfileTag collisionResponseUpdateTag = profiler.OpenTag( "CollisionResponseUpdate" ) )
                    {
                        // The collidable translations are set before either response task starts.
                        SetCollidableTranslations();
                        mCollisionResponseTaskA.mGravitationalAccel = mGravitationalAccel;
                        mCollisionResponseTaskB.mGravitationalAccel = mGravitationalAccel;
                        coThreadWorker.EnqueueTask( mCollisionResponseTaskB );
                        mCollisionResponseTaskA.Execute();
                        coThreadWorker.Synchronize();
                    }
                }
            }

            /// <summary>
            /// Blends each object's previous and current internal transforms by _fixedStepAlpha: 0
            /// gives the previous state and 1 the current. For example, with scale 1 then 2 and
            /// alpha 0.25, the display scale is 1.25.
            /// </summary>
            public void InterpolateObjectStates( ref Single _fixedStepAlpha )
            {
                Int32 count = mDynamicObjects_WorkPile.Count;

                for ( Int32 index = 0; index < count; ++index )
                {
                    DynamicObject dynamicObject = mDynamicObjects_WorkPile[ index ];
                    dynamicObject.mDisplayTransform.mScale = dynamicObject.mPrevInternalTransform.mScale + ( dynamicObject.mInternalTransform.mScale - dynamicObject.mPrevInternalTransform.mScale ) * _fixedStepAlpha;
                    Quaternion.Lerp( ref dynamicObject.mPrevInternalTransform.mOrientation, ref dynamicObject.mInternalTransform.mOrientation, _fixedStepAlpha, out dynamicObject.mDisplayTransform.mOrientation );
                    Vector3.Lerp( ref dynamicObject.mPrevInternalTransform.mTranslation, ref dynamicObject.mInternalTransform.mTranslation, _fixedStepAlpha, out dynamicObject.mDisplayTransform.mTranslation );
                }
            }


            /// <summary>
            /// Recurses depth-first, so leaves are listed in child order.
            /// </summary>
            private void BuildLeafNodeList( QuadTreeNode _quadTreeNode, List< QuadTreeNode > _leafNodeList )
            {
                if ( !_quadTreeNode.mIsLeafNode )
                {
                    for ( Int32 childNodeIndex = 0; childNodeIndex < _quadTreeNode.mChildNodeCount; ++childNodeIndex )
                    {
                        BuildLeafNodeList( _quadTreeNode.mChildNodes[ childNodeIndex ], _leafNodeList );
                    }
                }
                else
                {
                    _leafNodeList.Add( _quadTreeNode );
                }
            }

            private unsafe void CheckCollisions()
            {
                PreAllocatedPile< CollisionTestPair > collisionTestPairs = mCollisionTestPairs;
                // The pair list and the checked flags are both reset, so each step builds its
                // pairs from the tree as it stands now.
                collisionTestPairs.Clear();

                Array.Clear( mIsPairCheckedArray, 0, mIsPairCheckedArray.Length );

                CollisionTestPair collisionTestPair = null;

                fixed ( Boolean* isPairCheckedRawPtr = ( mIsPairCheckedArray ) )
                {
                    Int32 leafNodeCount = mLeafNodes.Count;
                    for ( Int32 leafNodeIndex = 0; leafNodeIndex < leafNodeCount; ++leafNodeIndex )
                    {
                        QuadTreeNode leafNode = mLeafNodes[ leafNodeIndex ];

                        for ( QuadTreeNodeObject objectA = leafNode.mObjectsStart; objectA != null; objectA = objectA.mNext )
                        {
                            UInt16 objectAIndex = objectA.mObjectIndex;

                            // B walks back from the end of the list and stops at A, so each object
                            // is paired once with every object after it. With A, B, C the pairs
                            // are A-C, A-B and B-C.
                            for ( QuadTreeNodeObject objectB = leafNode.mObjectsEnd; objectB != objectA; objectB = objectB.mPrevious )
                            {
                                UInt16 objectBIndex = objectB.mObjectIndex;

                                Int32 pairIndex = GetIndexForPair( objectAIndex, objectBIndex );

                                Boolean* isPairCheckedMemberPtr = isPairCheckedRawPtr + pairIndex;
                                // Skips pairs already met in another leaf, since a collidable can
                                // sit in several leaves.
                                if ( !( *isPairCheckedMemberPtr ) )
                                {
                                    // The push hands back a preallocated pair object through the
                                    // out, and its fields are then filled in.
                                    collisionTestPairs.Push( out collisionTestPair );
                                    collisionTestPair.mCollidableA = objectAIndex;
                                    collisionTestPair.mCollidableB = objectBIndex;
                                    *isPairCheckedMemberPtr = true;
                                }
                            }
                        }
                    }
                }


                // Cleared before the tasks start, because both of them push into it.
                mCollidedPairs.Clear();
                mCoThreadWorker.EnqueueTask( mCheckForCollisionsTaskB );
                mCheckForCollisionsTaskA.Execute();
                mCoThreadWorker.Synchronize();
            }

            /// <summary>
            /// Maps an unordered pair {a,b} with a≠b to a row-major triangular index. With n = 5
            /// (X2 = 10), the pair {1,3} gives 1*(10-1-1)/2 + 3-1-1 = 5, after {0,1..4} and {1,2}.
            /// Equal indices are not valid input.
            /// </summary>
            private unsafe Int32 GetIndexForPair( Int32 _indexA, Int32 _indexB )
            {
                // Picks min and max without a branch: aLess is 1 when A is smaller, so min =
                // A*aLess + B*(1-aLess), and max is the sum minus min. For A = 3, B = 1, aLess is
                // 0, min is 1 and max is 3.
                Boolean isALess = _indexA < _indexB;
                Int32 aLess = BELRAVELUtil.BoolToInt( &isALess );

                Int32 min = _indexA * aLess + ( 1 - aLess ) * _indexB;
                Int32 max = ( _indexA + _indexB ) - min;


                // Counts the pairs in the rows before min as min*(2n - min - 1)/2. The product is
                // always even, since either min or 2n - min - 1 is even, so the shift loses
                // nothing.
                Int32 index = min * ( mCollidablesX2 - min - 1 );
                index >>= 1;

                // Offset within the row: max - min - 1 puts {min, min+1} first.
                return index + max - min - 1;
            }

            /// <summary>
            /// Writes to _out whichever of *_in and *_out has the larger magnitude. It does this by
            /// choosing a pointer arithmetically, as a pointer-sized integer.
            /// </summary>
            private static unsafe void SetCollisionTranslationValue( Single* _in, Single* _out )
            {
                Single inAbs = 0.0f, outAbs = 0.0f;
                BELRAVELUtil.AbsoluteValue( _in, out inAbs );
                BELRAVELUtil.AbsoluteValue( _out, out outAbs );
                // For example, *_in = -4 and *_out = 3 give magnitudes 4 and 3 and a delta of 1,
                // so inIsLarger is 1 and *_out becomes -4, keeping the sign of the larger value.
                // The flag multiplies one address by 1 and the other by 0, so their sum is the
                // chosen address.
                Single delta = inAbs - outAbs;
                Int32 inIsLarger = BELRAVELUtil.IsPositive( &delta );
                nint  inValue = inIsLarger * (nint) _in;
                nint  outValue = ( 1 - inIsLarger ) * (nint) _out;
                *_out = *(Single*) ( inValue + outValue );
            }
        }


        /// <summary>
        /// Tests every second entry of the shared pair list, starting from its start index, and
        /// records the pairs that overlap.
        /// </summary>
        private sealed class CheckForCollisionsTask : ITask
        {
            private readonly PreAllocatedPile< CollisionTestPair >  mCollisionTestPairs;
            private readonly Pile< CollidedPair >               mCollidedPairs;
            private readonly Int32                          mArrayStartIndex;
            private readonly Collidable[]                   mCollidables;


            public CheckForCollisionsTask( Collidable[] _collidables, PreAllocatedPile< CollisionTestPair > _collisionTestPairs, Pile< CollidedPair > _collidedPairResults, Int32 _arrayStartIndex )
            {
                mArrayStartIndex = _arrayStartIndex;
                mCollidables = _collidables;
                mCollisionTestPairs = _collisionTestPairs;
                mCollidedPairs = _collidedPairResults;
            }


            public void Execute()
            {
                PreAllocatedPile< CollisionTestPair >   collisionTestPairs = mCollisionTestPairs;
                Collidable[]                        collidables = mCollidables;

                Int32 testPairCount = collisionTestPairs.Count;
                for ( Int32 index = mArrayStartIndex; index < testPairCount; index += 2 )
                {
                    CollisionTestPair           testPair = collisionTestPairs[ index ];
                    Collidable collidableA = collidables[ testPair.mCollidableA ];
                    Collidable collidableB = collidables[ testPair.mCollidableB ];

                    // For example, A with type 1 and mask 2, and B with type 2 and mask 0, give (1
                    // & 0) | (2 & 2) = 2, so the pair is tested.
                    Int32 compareForCollidingTypes = ( collidableA.mCollisionType & collidableB.mCollidesWithTypes ) | ( collidableB.mCollisionType & collidableA.mCollidesWithTypes );

                    // The cheap bounding-box overlap is checked before the polygon test.
                    if ( ( compareForCollidingTypes != 0 ) && BELRAVELUtil.Overlaps( ref collidableA.mTransformedBoundingBox, ref collidableB.mTransformedBoundingBox ) )
                    {
                        Vector2 centerDelta;
                        // centerDelta is A's transformed center minus B's. It is passed to the
                        // polygon test together with both transformed outlines and edge lists.
                        Vector2.Subtract( ref collidableA.mTransformedData.mPolygonCenter, ref collidableB.mTransformedData.mPolygonCenter, out centerDelta );

                        // A fresh pair receives the test's translation through the out argument,
                        // and its other fields are filled only on a hit.
                        CollidedPair resultPair = new CollidedPair();
                        Boolean isCollided = PolygonCollisions.PolygonCollision( collidableA.mTransformedData.mPolygon, collidableA.mTransformedEdges, collidableB.mTransformedData.mPolygon, collidableB.mTransformedEdges, ref centerDelta, out resultPair.mTranslation );

                        if ( isCollided )
                        {
                            resultPair.mCollidableA = collidableA.mContainerIndex;
                            resultPair.mCollidableB = collidableB.mContainerIndex;
                            resultPair.mCollisionTypeA = collidableA.mCollisionType;
                            resultPair.mCollisionTypeB = collidableB.mCollisionType;
                            resultPair.mResponseTypeA = collidableA.mResponseType;
                            resultPair.mResponseTypeB = collidableB.mResponseType;
                            // ThreadSafePush, because the other task pushes into the same pile at
                            // the same time.
                            mCollidedPairs.ThreadSafePush( ref resultPair );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Preallocated pair objects, reused each step and filled in place by CheckCollisions.
        /// </summary>
        private sealed class CollisionTestPair
        {
            public UInt16 mCollidableA;
            public UInt16 mCollidableB;
        }

        private sealed partial class CollisionResponseTask : ITask
        {
            /// <summary>
            /// Set by the engine: gravity before each response phase, and the step length through
            /// SetFixedDeltaTime.
            /// </summary>
            public Single                                   mGravitationalAccel;
            public Single                                   mFixedDeltaTime;

            private readonly Pile< CollidableAttachment >   mWorkPile;
            /// <summary>
            /// The shared translation array, indexed by collidable container index.
            /// </summary>
            private readonly Vector2[]                      mTranslationArray;
            private readonly Int32                          mArrayStartIndex;

            public CollisionResponseTask( Pile< CollidableAttachment > _workPile, Vector2[] _translationArray, Int32 _arrayStartIndex )
            {
                mWorkPile = _workPile;
                mTranslationArray = _translationArray;
                mArrayStartIndex = _arrayStartIndex;
            }

            /// <summary>
            /// Chooses between velocities without branches, by selecting pointers held as
            /// pointer-sized integers. The new velocity is zeroed unless the old
            /// velocity is nonzero and has the same sign as the position delta. The smaller
            /// magnitude of the old and new velocities is then returned.
            /// </summary>
            private static unsafe void ResolveVelocity( Single* _oldVelocity, Single* _positionDelta, Single* _newVelocity, out Single _velocity )
            {
                Single zero = 0.0f;
                // For example, an old velocity of 3 with a position delta of -1 has mismatched
                // signs, so keepNewVelocity is 0. The new velocity is then read through &zero and
                // becomes 0.
                Boolean isMoving = BELRAVELUtil.IsNotZero( _oldVelocity );
                Boolean isSameSign = BELRAVELUtil.IsPositive( _positionDelta ) == BELRAVELUtil.IsPositive( _oldVelocity );
                Int32 keepNewVelocity = BELRAVELUtil.BoolToInt( &isMoving ) & BELRAVELUtil.BoolToInt( &isSameSign );
                nint  newVelocityAddress = keepNewVelocity * (nint) _newVelocity;
                nint  zeroAddress = ( 1 - keepNewVelocity ) * ( (nint) ( &zero ) );
                *_newVelocity = *(Single*) ( newVelocityAddress + zeroAddress );

                // Each absolute value is picked the same way: the positive flag selects either the
                // value itself or its negated copy.
                Single oldVelocityAbs, newVelocityAbs;
                Int32  oldVelocityTest          = BELRAVELUtil.IsPositive( _oldVelocity );
                Single negativeOldVelocityAbs   = -*_oldVelocity;
                Int32  newVelocityTest          = BELRAVELUtil.IsPositive( _newVelocity );
                Single negativeNewVelocityAbs   = -*_newVelocity;
                nint  oldVelocityPositiveValue  = oldVelocityTest * (nint) _oldVelocity;
                nint  oldVelocityNegativeValue  = ( 1 - oldVelocityTest ) * (nint) ( &negativeOldVelocityAbs );

                nint  newVelocityPositiveValue  = newVelocityTest * (nint) _newVelocity;
                nint  newVelocityNegativeValue  = ( 1 - newVelocityTest ) * (nint) ( &negativeNewVelocityAbs );
                oldVelocityAbs = *(Single*) ( oldVelocityPositiveValue + oldVelocityNegativeValue );
                newVelocityAbs = *(Single*) ( newVelocityPositiveValue + newVelocityNegativeValue );

                // For example, old 3, delta 2 and new 5 keep the new velocity. The magnitudes 5
                // and 3 give a positive difference, so the old 3 is returned. In the earlier
                // example the new velocity was already 0, which is smaller, so 0 is returned.
                Single velocityDelta            = newVelocityAbs - oldVelocityAbs;
                Int32 velocityDeltaPositive     = BELRAVELUtil.IsPositive( &velocityDelta );
                nint  oldVelocityValue          = velocityDeltaPositive * (nint) _oldVelocity;
                nint  newVelocityValue          = ( 1 - velocityDeltaPositive ) * (nint) _newVelocity;
                _velocity = *(Single*) ( oldVelocityValue + newVelocityValue );
            }
        }

        /// <summary>
        /// Rebuilds each attached collidable's transformed shape from its object's internal
        /// transform, taking every second attachment from the start index.
        /// </summary>
        private sealed class UpdateCollisionDataTask : ITask
        {
            private readonly Pile< CollidableAttachment >   mWorkPile;
            private readonly Int32                          mArrayStartIndex;


            public UpdateCollisionDataTask( Pile< CollidableAttachment > _workPile, Int32 _arrayStartIndex )
            {
                mWorkPile = _workPile;
                mArrayStartIndex = _arrayStartIndex;
            }

            public void Execute()
            {
                Pile< CollidableAttachment >    workPile = mWorkPile;
                Int32                           count = workPile.Count;

                for ( Int32 index = mArrayStartIndex; index < count; index += 2 )
                {
                    CollidableAttachment attachment = workPile[ index ];
                    attachment.mCollidable.UpdateCollisionData( ref attachment.mTransformedObject.mInternalTransform );
                }
            }
        }

        private sealed class UpdateDynamicsTask : ITask
        {
            public Single                       mGravitationalAccel;
            public Single                       mFixedDeltaTime;

            private readonly Pile< DynamicObject >  mWorkPile;
            private readonly Int32                  mArrayStartIndex;

            public UpdateDynamicsTask( Pile< DynamicObject > _workPile, Int32 _arrayStartIndex )
            {
                mWorkPile = _workPile;
                mArrayStartIndex = _arrayStartIndex;
            }

            public unsafe void Execute()
            {
                // mFixedDeltaTime is read as milliseconds. For example, 16 gives 0.016 s, a
                // gravity change of 0.016 × 9.8 = 0.1568 on velocity, and a position scale of
                // 0.016 × 5 = 0.08 per unit of velocity.
                Single deltaMilliseconds = mFixedDeltaTime;
                Single deltaSeconds = mFixedDeltaTime * 0.001f;
                Single gravityDeltaTime = deltaSeconds * mGravitationalAccel;

                Single velocityDeltaTime = deltaSeconds * DynamicsScene.Meter;

                Pile< DynamicObject >   workPile = mWorkPile;
                Int32                   updateCount = workPile.Count;

                for ( Int32 updateIndex = mArrayStartIndex; updateIndex < updateCount; updateIndex += 2 )
                {
                    DynamicObject dynamicObject = workPile[ updateIndex ];
                    // Saved before any change, so interpolation can blend from where this step
                    // began.
                    dynamicObject.mPrevInternalTransform = dynamicObject.mInternalTransform;

                    Single forceX;
                    Single forceY;
                    Single timeLeftX = dynamicObject.mImpulse.mTimeLeftX;
                    Single timeLeftY = dynamicObject.mImpulse.mTimeLeftY;
                    // An impulse adds force × seconds / mass to velocity, so a heavier object
                    // gains less from the same impulse.
                    Single deltaSecondsPerMass = deltaSeconds / dynamicObject.mMass;
                    // An axis's impulse acts only while its time left is positive. The timer
                    // counts down by the step's milliseconds every step, even after it has run
                    // out.
                    if ( BELRAVELUtil.IsPositive( &timeLeftX ) == 1 )
                    {
                        forceX = dynamicObject.mImpulse.mForceX * deltaSecondsPerMass;
                    }
                    else
                    {
                        forceX = 0.0f;
                    }
                    if ( BELRAVELUtil.IsPositive( &timeLeftY ) == 1 )
                    {
                        forceY = dynamicObject.mImpulse.mForceY * deltaSecondsPerMass;
                    }
                    else
                    {
                        forceY = 0.0f;
                    }
                    dynamicObject.mImpulse.mTimeLeftX -= deltaMilliseconds;
                    dynamicObject.mImpulse.mTimeLeftY -= deltaMilliseconds;
                    dynamicObject.mVelocity.X += forceX;
                    dynamicObject.mVelocity.Y += forceY;
                    if ( dynamicObject.mApplyGravity )
                    {
                        // Gravity pulls toward negative Y.
                        dynamicObject.mVelocity.Y -= gravityDeltaTime;
                    }
                    // The position uses the velocity after this step's impulse and gravity
                    // changes.
                    dynamicObject.mInternalTransform.mTranslation.X += dynamicObject.mVelocity.X * velocityDeltaTime;
                    dynamicObject.mInternalTransform.mTranslation.Y += dynamicObject.mVelocity.Y * velocityDeltaTime;
                }
            }
        }

        /// <summary>
        /// Result for one overlapping pair: both container indices, their types and response kinds,
        /// and the translation from the polygon test.
        /// </summary>
        private struct CollidedPair
        {
            public UInt16          mCollidableA;
            public UInt16          mCollidableB;
            public UInt16          mCollisionTypeA;
            public UInt16          mCollisionTypeB;
            public CollisionResponseType mResponseTypeA;
            public CollisionResponseType mResponseTypeB;
            public Vector2               mTranslation;
        }
    }
}
