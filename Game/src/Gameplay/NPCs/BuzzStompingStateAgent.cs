/*
 * Drives an NPC through a timed hand-stomp attack as its child state agent. ControlNPC resets the
 * per-NPC progress, plays the "HandStomp" clip and a grunt cue, and Update then steps
 * mStateProgress through four timed phases kept in the NPC's mChildState.mStomping. After 500
 * units the NPC's collider is swapped for a shorter box; 400 later an animated rock with an
 * EnemyAttack trigger box is added on one side; 700 later the original polygon returns; 300 later
 * the rock is removed and IsStomping turns false. A single shared instance serves every NPC, and
 * at most one phase advances per update.
 */
using Microsoft.Xna.Framework;

using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Graphics;

using Game.Gameplay.Players;


namespace Game.Gameplay.NPCs
{
    /// <summary>
    /// Per-NPC stomp progress: values 0 to 3 are waiting phases, 4 means finished.
    /// </summary>
    struct BuzzStompingState
    {
        /// <summary>
        /// True through phases 0 to 3; turns false once the rock has been removed and progress
        /// reaches 4.
        /// </summary>
        public bool IsStomping { get { return this.mStateProgress < 4; } }

        public ushort mStateProgress;
        /// <summary>
        /// Time gathered since the last phase change, in the same units as the update delta.
        /// </summary>
        public float mElapsedTime;
    }


    sealed class BuzzStompingStateAgent : IStateAgent<NPC>
    {
        /// <summary>
        /// All progress lives on the NPC, so this one instance and its polygons serve every Buzz
        /// NPC.
        /// </summary>
        private static readonly BuzzStompingStateAgent mInstance = new BuzzStompingStateAgent();
        private readonly Vector2[] mShortCollisionPolygon;
        private readonly Vector2[] mAttackLeftCollisionPolygon;
        private readonly Vector2[] mAttackRightCollisionPolygon;


        private BuzzStompingStateAgent()
        {
            // A box 0.6 wide, X from -0.3 to 0.3, and 1.5 tall from Y 0.
            this.mShortCollisionPolygon = new Vector2[ 4 ];

            this.mShortCollisionPolygon[ 0 ] = new Vector2( 0.3f, 1.5f );
            this.mShortCollisionPolygon[ 1 ] = new Vector2( 0.3f, 0.0f );
            this.mShortCollisionPolygon[ 2 ] = new Vector2( -0.3f, 0.0f );
            this.mShortCollisionPolygon[ 3 ] = new Vector2( -0.3f, 1.5f );


            // Reaches from X 0.3 out to -8, so it strikes about 8 units to the left, from Y -0.8
            // to 1.2.
            this.mAttackLeftCollisionPolygon = new Vector2[ 4 ];

            this.mAttackLeftCollisionPolygon[ 0 ] = new Vector2( 0.3f, 1.2f );
            this.mAttackLeftCollisionPolygon[ 1 ] = new Vector2( 0.3f, -0.8f );
            this.mAttackLeftCollisionPolygon[ 2 ] = new Vector2( -8.0f, -0.8f );
            this.mAttackLeftCollisionPolygon[ 3 ] = new Vector2( -8.0f, 1.2f );


            // The mirror image of the left box, reaching out to X 8.
            this.mAttackRightCollisionPolygon = new Vector2[ 4 ];

            this.mAttackRightCollisionPolygon[ 0 ] = new Vector2( 8.0f, 1.2f );
            this.mAttackRightCollisionPolygon[ 1 ] = new Vector2( 8.0f, -0.8f );
            this.mAttackRightCollisionPolygon[ 2 ] = new Vector2( -0.3f, -0.8f );
            this.mAttackRightCollisionPolygon[ 3 ] = new Vector2( -0.3f, 1.2f );
        }


        public static void ControlNPC( NPC _npc )
        {
            _npc.mChildStateAgent = BuzzStompingStateAgent.mInstance;
            // Counters are reset so that entering the state again always starts from phase 0.
            _npc.mChildState.mStomping.mStateProgress = 0;
            _npc.mChildState.mStomping.mElapsedTime = 0;
            _npc.mAnimation.PlayClip( "HandStomp", false, 0, 150 );
            _npc.Play3DCue( "BuzzGrunt" );
        }


        void IStateAgent<NPC>.Update( NPC _npc, ref float _deltaTime )
        {
            ref BuzzStompingState stompingState = ref _npc.mChildState.mStomping;
            // The sum stays in a local and is only stored in the waiting branch, so a phase change
            // drops any overshoot: 490 plus a 16 delta gives 506, which passes 500 and stores 0
            // rather than 6.
            float elapsedTime = stompingState.mElapsedTime + _deltaTime;

            // Each threshold is a strict greater-than, compared against the time since the
            // previous phase change.
            if( stompingState.mStateProgress == 0 && elapsedTime > 500 )
                {
                AddShorterCollision( _npc );
                stompingState.mStateProgress += 1;
                stompingState.mElapsedTime = 0;
                }
            else if( stompingState.mStateProgress == 1 && elapsedTime > 400 )
                {
                AddSmashingRock( _npc );
                _npc.Play3DCue( "BuzzStomp" );
                stompingState.mStateProgress += 1;
                stompingState.mElapsedTime = 0;
                }
            else if( stompingState.mStateProgress == 2 && elapsedTime > 700 )
                {
                RestoreCollision( _npc );
                stompingState.mStateProgress += 1;
                stompingState.mElapsedTime = 0;
                }
            else if( stompingState.mStateProgress == 3 && elapsedTime > 300 )
                {
                RemoveSmashingRock( _npc );
                // No reset of elapsed time here; from progress 4 on no branch matches, so each
                // later update falls to the else branch.
                stompingState.mStateProgress += 1;
                }
            else
                {
                // Runs while a phase is waiting, and also on every update after progress reaches
                // 4.
                stompingState.mElapsedTime = elapsedTime;
                }
        }


        /// <summary>
        /// Swaps back to the shape stored when the NPC was added. Type EnemyNoColor and the
        /// collides-with mask read from the current collidable are kept.
        /// </summary>
        private static void RestoreCollision( NPC _npc )
        {
            World world = _npc.mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = world.mDynamicsScene;

            // The attachment is released, then the collidable removed, then a new one is added and
            // attached, in the same order AddShorterCollision uses.
            dynamicsScene.DetachCollidable( _npc.mCollidableAttachment );
            dynamicsScene.Remove( _npc.mCollidable );
            _npc.mCollidable = dynamicsScene.AddCollidable( (ushort)CollisionTypes.EnemyNoColor, _npc.mCollidable.mCollidesWithTypes, CollisionResponseType.Collide, _npc.mCollisionPolygon, ref _npc.mDynamicObject.mInternalTransform );
            _npc.mCollidableAttachment = dynamicsScene.AttachCollidable( _npc.mCollidable, _npc.mDynamicObject );
        }


        private static void AddShorterCollision( NPC _npc )
        {
            // The mask is read before the old collidable is removed, so the short collider
            // collides with the same types.
            ushort collidesWithTypes = _npc.mCollidable.mCollidesWithTypes;
            World world = _npc.mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = world.mDynamicsScene;

            dynamicsScene.DetachCollidable( _npc.mCollidableAttachment );
            dynamicsScene.Remove( _npc.mCollidable );

            // The shared short polygon array is passed to every NPC that stomps.
            _npc.mCollidable = dynamicsScene.AddCollidable( (ushort)CollisionTypes.EnemyNoColor, collidesWithTypes, CollisionResponseType.Collide, BuzzStompingStateAgent.mInstance.mShortCollisionPolygon, ref _npc.mDynamicObject.mInternalTransform );
            _npc.mCollidableAttachment = dynamicsScene.AttachCollidable( _npc.mCollidable, _npc.mDynamicObject );
        }


        private static void AddSmashingRock( NPC _npc )
        {
            GameplayContext gameplayContext = _npc.mGameplayContext;
            World world = gameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = world.mDynamicsScene;
            NPCManager npcManager = gameplayContext.GetManager<NPCManager>();
            BELRAVELModel rockSmashModel = npcManager.mRockSmashModel.mValue;
            AnimationData rockSmashAnimationData = npcManager.mRockSmashAnimationData.mValue;


            AttachedModel attachedModel = _npc.mAttachedModel;
            // Zero offset, identity rotation and half scale are set before UpdateTransforms, so
            // the rock's transformed object is placed at the NPC before the trigger and model are
            // bound to it.
            attachedModel.mOffset.mTranslation = new Vector3( 0, 0, 0 );
            attachedModel.mOffset.mOrientation = Quaternion.Identity;
            attachedModel.mOffset.mScale = 0.5f;
            attachedModel.UpdateTransforms( _npc.mDynamicObject );
            TransformedObject transformedObject = attachedModel.mTransformedObject;


            // Type EnemyAttack with a zero collides-with mask, as a trigger. The strike side depends on
            // which patrol point was last targeted, not on where the player is.
            Collidable collidable = dynamicsScene.AddCollidable( (ushort)CollisionTypes.EnemyAttack, 0, CollisionResponseType.Trigger, _npc.mIsPatrolTargetIsA != false ? BuzzStompingStateAgent.mInstance.mAttackLeftCollisionPolygon : BuzzStompingStateAgent.mInstance.mAttackRightCollisionPolygon, ref transformedObject.mInternalTransform );
            // Attached to the rock's transformed object, so the trigger box moves with the
            // attached model.
            CollidableAttachment collidableAttachment = dynamicsScene.AttachCollidable( collidable, transformedObject );


            Animation animation = world.mGraphicsScene.AddAnimation();
            animation.SetAnimationData( rockSmashAnimationData );
            animation.PlayClip( "Smash", false, 0, 0 );
            // Speeds the smash clip up threefold so it fits inside the 700- and 300-unit phases
            // before the rock is removed.
            animation.mMainClipState.mPlaySpeed = 3;

            DynamicModel dynamicModel = world.mGraphicsScene.AddDynamicModel( rockSmashModel.mModel, rockSmashModel.mMeshPartNames, rockSmashModel.mSkinned, RenderOptions.Default, transformedObject, ref rockSmashModel.mBoundingSphere );
            dynamicModel.SetAnimation( animation );
            dynamicModel.ClearMaterials();
            // Each binding's first input is set once here; nothing in this file changes them
            // later.
            dynamicModel.BindMaterial( "Rock", "GBufferSkinned" )[ 0 ] = new Vector4( 1.0f, 0, 0, 0 );
            dynamicModel.BindMaterial( "Rock", "RockSmash" )[ 0 ] = new Vector4( 0.2f, 0.6f, 0, 0 );


            // The handles are kept on the attached model so RemoveSmashingRock can take down
            // exactly these objects.
            attachedModel.mIsActive = true;
            attachedModel.mCollidable = collidable;
            attachedModel.mCollidableAttachment = collidableAttachment;
            attachedModel.mSceneModel = dynamicModel;
            attachedModel.mAnimation = animation;
        }


        private static void RemoveSmashingRock( NPC _npc )
        {
            World world = _npc.mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = world.mDynamicsScene;
            AttachedModel attachedModel = _npc.mAttachedModel;

            // Teardown runs in reverse of AddSmashingRock: trigger attachment, trigger, model,
            // animation, with each field nulled after its object is removed.
            attachedModel.mIsActive = false;
            dynamicsScene.DetachCollidable( attachedModel.mCollidableAttachment );
            attachedModel.mCollidableAttachment = null;
            dynamicsScene.Remove( attachedModel.mCollidable );
            attachedModel.mCollidable = null;
            // mSceneModel is cast back to DynamicModel to reach the matching Remove overload.
            world.mGraphicsScene.Remove( attachedModel.mSceneModel as DynamicModel );
            attachedModel.mSceneModel = null;
            world.mGraphicsScene.Remove( attachedModel.mAnimation );
            attachedModel.mAnimation = null;
        }
    }
}
