/*
 * Drives a Troy NPC's charge much like the Herby attack. Entry speeds up the attack clip, swaps in
 * flat attack colors, attaches one hitbox centered on the NPC, spawns flash effects and hands
 * movement to the moving-to-target child agent aimed at the current patrol target. Update trails
 * cloud puffs until the target is reached and AttackTime has passed. Then ExitState restores the
 * Troy materials and removes the hitbox before patrolling resumes. Collisions are not polled
 * during the charge.
 */
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;


namespace Game.Gameplay.NPCs
{
    sealed class TroyAttackingStateAgent : IStateAgent<NPC>
    {
        const float TurnSpeed = 0.05f;
        const float AttackImpulseForce = 6.5f;
        const float AttackImpulseTime = 10.0f;
        const float MaxAttackSpeed = 1.0f;
        const float AttackTime = 1000.0f;

        static readonly TroyAttackingStateAgent mInstance = new TroyAttackingStateAgent();

        /// <summary>
        /// A single quad centered on the NPC, spanning x from -0.5 to 0.5 and 0.85 high, shared by
        /// every Troy through the one instance. Because it is symmetric, it needs no left and right
        /// variants, unlike the Herby hitbox.
        /// </summary>
        readonly Vector2[] mAttackCollisionPolygon;


        TroyAttackingStateAgent()
        {
            mAttackCollisionPolygon = new Vector2[4];
            mAttackCollisionPolygon[0] = new Vector2( 0.5f,  0.85f);
            mAttackCollisionPolygon[1] = new Vector2( 0.5f,  0.00f);
            mAttackCollisionPolygon[2] = new Vector2(-0.5f,  0.00f);
            mAttackCollisionPolygon[3] = new Vector2(-0.5f,  0.85f);
        }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;

            // Per-state initialization.
            _npc.mState.mMovingToTarget.mElapsedTime = 0.0f;
            Animation lAnimation = _npc.mAnimation;
            lAnimation.PlayClip("Attack", true, 0.0f, 250.0f);
            // Set after PlayClip, so the new clip plays at 1.5 times speed.
            lAnimation.mMainClipState.mPlaySpeed = 1.5f;
            _npc.Play3DCue("TroyAttack");
            SceneModel lSceneModel = _npc.mSceneModel;
            // Clearing before binding leaves only the attack colors on the glow and body slots
            // until ExitState rebinds the energy-mode set.
            lSceneModel.ClearMaterials("Glow");
            lSceneModel.ClearMaterials("Troy");
            lSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 0.0f);
            lSceneModel.BindMaterial("Troy", "SkinnedColoredOpaque")[0] = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);

            DynamicObject lDynamicObject = _npc.mDynamicObject;
            GameplayContext lGameplayContext = _npc.mGameplayContext;
            DynamicsScene lDynamicsScene = lGameplayContext.GetWorld("Main").mDynamicsScene;
            // Registered as an enemy attack shape placed by the NPC's internal transform, and
            // attached so it follows the dynamic object. The handles go into NPC fields that
            // ExitState uses to remove them.
            _npc.mAttackCollidable = lDynamicsScene.AddCollidable((ushort)CollisionTypes.EnemyAttack, 0, CollisionResponseType.LocalObject, mInstance.mAttackCollisionPolygon, ref lDynamicObject.mInternalTransform);
            _npc.mAttackCollidableAttachment = lDynamicsScene.AttachCollidable(_npc.mAttackCollidable, lDynamicObject);
            
            float lSpriteEffectScale = 1.1f;
            // This is a copy of the display position, raised one unit for the flashes at scale
            // 1.1; changing it doesn't move the NPC.
            Vector3 lSpriteEffectLocation = lDynamicObject.mDisplayTransform.mTranslation;
            lSpriteEffectLocation.Y = lSpriteEffectLocation.Y + 1.0f;
            SpriteEffectManager lSpriteEffectManager = lGameplayContext.GetManager<SpriteEffectManager>();
            lSpriteEffectManager.AddSpriteEffectRandomRoll("FlashCircleBlack", ref lSpriteEffectLocation, ref lSpriteEffectScale);
            lSpriteEffectManager.AddSpriteEffectRandomRoll("SparkBlack", ref lSpriteEffectLocation, ref lSpriteEffectScale);
            
            float lTargetCoordinateX;

            // The flag only picks the target here, since the hitbox covers both sides.
            if (_npc.mIsPatrolTargetIsA)
            {
                lTargetCoordinateX = _npc.mPatrolTargetA;
            }
            
            else
            {
                lTargetCoordinateX = _npc.mPatrolTargetB;
            }

            MovingToTargetStateAgent.ControlNPC(_npc, lTargetCoordinateX, TurnSpeed, AttackImpulseForce, AttackImpulseTime, MaxAttackSpeed);
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            float lElapsedTime = _npc.mState.mMovingToTarget.mElapsedTime + _deltaTime;

            // The attack ends only when the child state reports arrival and more than AttackTime
            // has elapsed. ExitState must run before the transition so the hitbox and attack
            // colors don't carry into patrolling.
            if (_npc.mChildState.mMovingToTarget.mAtTarget && lElapsedTime > AttackTime)
            {
                // Per-state cleanup.
                ExitState(_npc);
                
                // State transition.
                TroyPatrollingStateAgent.ControlNPC(_npc);
            }
            
            else
            {
                _npc.mState.mMovingToTarget.mElapsedTime = lElapsedTime;
                // Puff countdown: after a spawn it restarts at 300, so with 16-unit frames it goes
                // negative on the 19th frame and spawns again.
                float lTimeTillNextSpriteEffect = _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect - _deltaTime;

                if (lTimeTillNextSpriteEffect < 0.0f)
                {
                    Transform lRelativeTransform = new Transform();
                    lRelativeTransform.mOrientation = Quaternion.Identity;
                    // Offset (0, 0.5, -1) at 0.5 scale places this puff a little higher and larger
                    // than the Herby one.
                    lRelativeTransform.mTranslation = new Vector3(0.0f, 0.5f, -1.0f);
                    lRelativeTransform.mScale = 0.5f;
                    
                    Transform lAbsoluteTransform = new Transform();
                    Transform.Combine(ref lRelativeTransform, ref _npc.mDynamicObject.mDisplayTransform, ref lAbsoluteTransform);
                    float lRoll = 0.0f;
                    _npc.mGameplayContext.GetManager<SpriteEffectManager>().AddSpriteEffect("Cloud", ref lAbsoluteTransform.mTranslation, ref lAbsoluteTransform.mScale, ref lRoll);
                    _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect = 300.0f;
                }

                else
                {
                    _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect = lTimeTillNextSpriteEffect;
                }
            }
        }


        static void ExitState(NPC _npc)
        {
            NPCMaterialHelper.SetTroyMaterials(_npc.mEnergyMode, _npc.mSceneModel);
            DynamicsScene lDynamicsScene = _npc.mGameplayContext.GetWorld("Main").mDynamicsScene;
            // Detaching comes before removal, and both fields are nulled so no stale handle stays
            // on the NPC.
            lDynamicsScene.DetachCollidable(_npc.mAttackCollidableAttachment);
            lDynamicsScene.Remove(_npc.mAttackCollidable);
            _npc.mAttackCollidableAttachment = null;
            _npc.mAttackCollidable = null;
        }
    }
}
