/*
 * Owns a fixed-size pool of NPCs, the rock-smash model and animation that the stomp agent borrows,
 * and the fixed time step handed to every agent. AddNPC fills a free slot with scene, physics and
 * collision objects built by the caller, and RemoveNPC drops those references and frees the slot.
 * FixedTimeStepUpdate blends each used NPC's orientation toward its target, then runs its state
 * agent and then its child agent. AllDefeated and EnemyWithinPatrolRange scan the used, defeatable
 * NPCs by X position.
 */
using Microsoft.Xna.Framework;

using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;


namespace Game.Gameplay.NPCs
{
    sealed class NPCManager
    {
        public readonly GameplayContext mGameplayContext;
        public readonly ReferenceObject<BELRAVELModel> mRockSmashModel;
        public readonly ReferenceObject<AnimationData> mRockSmashAnimationData;

        private readonly PreAllocatedContainer<NPC> mNPCs;
        /// <summary>
        /// Zero until SetFixedDeltaTime is called; passed by reference to every agent on each step.
        /// </summary>
        private float mFixedDeltaTime;


        public NPCManager( GameplayContext _gameplayContext, ushort _maxNPCs )
        {
            this.mGameplayContext = _gameplayContext;

            this.mNPCs = new PreAllocatedContainer<NPC>( new CreateContainedObjectCallback<NPC>( CreateNPC ), _maxNPCs );
            this.mRockSmashModel = new ReferenceObject<BELRAVELModel>( null );
            this.mRockSmashAnimationData = new ReferenceObject<AnimationData>( null );
        }


        public void SetFixedDeltaTime( ref float _fixedDeltaTime )
        {
            this.mFixedDeltaTime = _fixedDeltaTime;
        }


        public void SetAnimationPlayState( bool _playing )
        {
            var objects = this.mNPCs.mObjects;

            for( int index=0; index<objects.Length; ++index )
                {
                if( this.mNPCs.mUsedList[ index ] != false )
                    {
                    var animation = objects[ index ].mAnimation;

                    // NPCs can be added without an animation, so null is skipped.
                    if( animation != null )
                        animation.SetPlayState( _playing );
                    }
                }
        }


        public void Reset()
        {
            var objects = this.mNPCs.mObjects;

            for( int index=0; index<objects.Length; ++index )
                {
                if( this.mNPCs.mUsedList[ index ] != false )
                    {
                    RemoveNPC( objects[ index ] );
                    }
                }
        }


        public void RequestAssets( AssetRequestBatch _assetRequestBatch )
        {
            _assetRequestBatch.AddItem( this.mRockSmashModel, "Game.Content\\Models\\RockSmash" );
            _assetRequestBatch.AddItem( this.mRockSmashAnimationData, "Game.Content\\Animations\\RockSmash" );
        }


        public NPC AddNPC( DynamicModel _dynamicModel, Animation _animation, DynamicObject _dynamicObject, Collidable _collidable, CollidableAttachment _collidableAttachment, NPCType _type, bool _canBeDefeated )
        {
            NPC npc = this.mNPCs.GetFreeObject();


            npc.mSceneModel = _dynamicModel;
            npc.mAnimation = _animation;
            npc.mDynamicObject = _dynamicObject;
            npc.mCollidable = _collidable;
            npc.mCollidableAttachment = _collidableAttachment;

            // With no collidable the polygon is not set; after RemoveNPC it is null.
            if( _collidable != null )
                npc.mCollisionPolygon = _collidable.GetCollisionData();

            // A lerp amount of 0 keeps the current orientation on each step until something
            // changes the amount or target.
            npc.mOrientationLerpData.mLerpAmount = 0;
            npc.mOrientationLerpData.mTarget = Quaternion.Identity;
            npc.mType = _type;
            npc.mCanBeDefeated = _canBeDefeated;

            return npc;
        }


        public void RemoveNPC( NPC _npc )
        {
            // Only references are dropped here; taking the model, body and collidables out of
            // their scenes is left to the caller. mAnimation and the attached model are not
            // touched.
            _npc.mSceneModel = null;
            _npc.mDynamicObject = null;
            _npc.mCollidable = null;
            _npc.mCollidableAttachment = null;
            _npc.mStateAgent = null;
            _npc.mChildStateAgent = null;
            _npc.mAttackCollidable = null;
            _npc.mAttackCollidableAttachment = null;
            _npc.mCollisionPolygon = null;

            this.mNPCs.FreeObject( _npc.mContainerIndex );
        }


        public void FixedTimeStepUpdate()
        {
            NPC[] objects = this.mNPCs.mObjects;
            unsafe
                {
                fixed( bool* used = this.mNPCs.mUsedList )
                    {
                    for( int index=0; index<objects.Length; ++index )
                        {
                        if( used[ index ] == false )
                            continue;


                        NPC npc = objects[ index ];
                        DynamicObject dynamicObject = npc.mDynamicObject;


                        // Blends in place toward the target: amount 0 keeps the orientation, 1
                        // snaps to it, and 0.1 closes a tenth of the remaining gap each step.
                        Quaternion.Lerp( ref dynamicObject.mInternalTransform.mOrientation, ref npc.mOrientationLerpData.mTarget, npc.mOrientationLerpData.mLerpAmount, out dynamicObject.mInternalTransform.mOrientation );

                        // Called without a null check, so every used NPC needs a state agent; the
                        // child agent runs after it and sees its changes in the same step.
                        npc.mStateAgent.Update( npc, ref this.mFixedDeltaTime );

                        if( npc.mChildStateAgent != null )
                            npc.mChildStateAgent.Update( npc, ref this.mFixedDeltaTime );
                        }
                    }
                }
        }


        /// <summary>
        /// The DefeatEnemies win test: true once no NPC that can be defeated is left.
        /// </summary>
        public bool AllDefeated()
        {
            float min = float.MinValue;
            float max = float.MaxValue;
            return !EnemyWithinPatrolRange( ref min, ref max );
        }


        /// <summary>
        /// True while an NPC that can be defeated stands between the two X positions, in either
        /// order.
        /// </summary>
        public bool EnemyWithinPatrolRange( ref float _patrolTargetA, ref float _patrolTargetB )
        {
            // Example: targets 20 and 5 give min 5 and max 20; an NPC at X 5 counts, since both
            // ends are inclusive.
            float min = MathHelper.Min( _patrolTargetA, _patrolTargetB );
            float max = MathHelper.Max( _patrolTargetA, _patrolTargetB );
            var objects = this.mNPCs.mObjects;

            for( int index=0; index<objects.Length; ++index )
                {
                if( this.mNPCs.mUsedList[ index ] == false || objects[ index ].mCanBeDefeated == false )
                    continue;

                float x = objects[ index ].mDynamicObject.mInternalTransform.mTranslation.X;
                if( x >= min && x <= max )
                    return true;
                }

            return false;
        }


        private NPC CreateNPC( ushort _containerIndex )
        {
            return new NPC( this.mGameplayContext, _containerIndex );
        }
    }
}
