/*
 * Drives a Herby NPC's charge. On entry it recolors the model, attaches a hitbox on its facing
 * side, spawns flash effects and hands movement to the moving-to-target child agent aimed at its
 * current patrol target. Each update trails cloud puffs until the target is reached and AttackTime
 * has passed. Then ExitState restores the energy-mode materials and removes the hitbox before
 * patrolling resumes. The hitbox handles live in NPC fields, so entry and exit must stay paired.
 * Unlike patrolling and fleeing, this update does not poll collisions.
 */
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;


namespace Game.Gameplay.NPCs
{
    sealed class HerbyAttackingStateAgent : IStateAgent<NPC>
    {
        const float TurnSpeed = 0.08f;
        const float AttackImpulseForce = 6.5f;
        const float AttackImpulseTime = 10.0f;
        const float MaxAttackSpeed = 1.0f;
        const float AttackTime = 1000.0f;

        static readonly HerbyAttackingStateAgent mInstance = new HerbyAttackingStateAgent();

        /// <summary>
        /// These are local-space quads shared by every Herby through the single instance. The left
        /// quad spans x from -0.7 to 0.1, the right one mirrors it from -0.1 to 0.7, and both rise
        /// 0.75 from the base.
        /// </summary>
        readonly Vector2[] mAttackLeftCollisionPolygon;
        readonly Vector2[] mAttackRightCollisionPolygon;


        HerbyAttackingStateAgent()
        {
            mAttackLeftCollisionPolygon = new Vector2[4];
            mAttackLeftCollisionPolygon[0] = new Vector2( 0.1f,  0.75f);
            mAttackLeftCollisionPolygon[1] = new Vector2( 0.1f,  0.0f );
            mAttackLeftCollisionPolygon[2] = new Vector2(-0.7f,  0.0f );
            mAttackLeftCollisionPolygon[3] = new Vector2(-0.7f,  0.75f);

            mAttackRightCollisionPolygon = new Vector2[4];
            mAttackRightCollisionPolygon[0] = new Vector2( 0.7f,  0.75f);
            mAttackRightCollisionPolygon[1] = new Vector2( 0.7f,  0.0f );
            mAttackRightCollisionPolygon[2] = new Vector2(-0.1f,  0.0f );
            mAttackRightCollisionPolygon[3] = new Vector2(-0.1f,  0.75f);
        }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;

            // Per-state initialization.
            _npc.mState.mMovingToTarget.mElapsedTime = 0.0f;
            // Setting this to zero makes the first cloud puff spawn on the first update.
            _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect = 0.0f;
            _npc.mAnimation.PlayClip("Attack", true, 0.0f, 250.0f);
            _npc.Play3DCue("HerbyAttack");
            SceneModel lSceneModel = _npc.mSceneModel;
            // Clearing first drops the energy-mode materials, so only the flat attack colors bound
            // below show until ExitState rebinds the normal set.
            lSceneModel.ClearMaterials("Glow");
            lSceneModel.ClearMaterials("Herby");
            lSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 0.0f);
            lSceneModel.BindMaterial("Herby", "SkinnedColoredOpaque")[0] = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
            
            DynamicObject lDynamicObject = _npc.mDynamicObject;
            GameplayContext lGameplayContext = _npc.mGameplayContext;
            Vector2[] lCollisionPolygon;

            // The same flag also picks target A below, keeping the hitbox on the side the NPC
            // charges toward. HerbyDazedStateAgent sets it true when the player is at a lower X.
            if (_npc.mIsPatrolTargetIsA)
            {
                lCollisionPolygon = mInstance.mAttackLeftCollisionPolygon;
            }

            else
            {
                lCollisionPolygon = mInstance.mAttackRightCollisionPolygon;
            }

            DynamicsScene lDynamicsScene = lGameplayContext.GetWorld("Main").mDynamicsScene;
            // The hitbox is registered as an enemy attack shape placed by the NPC's internal
            // transform. Attaching it makes it follow the dynamic object, and both handles are
            // stored on the NPC for ExitState.
            _npc.mAttackCollidable = lDynamicsScene.AddCollidable((ushort)CollisionTypes.EnemyAttack, 0, CollisionResponseType.LocalObject, lCollisionPolygon, ref lDynamicObject.mInternalTransform);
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

            // Both conditions are required: an early arrival keeps attacking until more than
            // AttackTime has elapsed, and a slow run lasts until the target is reached. ExitState
            // runs first so that neither the hitbox nor the attack colors carry into patrolling.
            if (_npc.mChildState.mMovingToTarget.mAtTarget && lElapsedTime > AttackTime)
            {
                // Per-state cleanup.
                ExitState(_npc);
                
                // State transition.
                HerbyPatrollingStateAgent.ControlNPC(_npc);
            }
            
            else
            {
                _npc.mState.mMovingToTarget.mElapsedTime = lElapsedTime;
                // Puff countdown: after a spawn it restarts at 300, so with 16-unit frames it goes
                // negative on the 19th frame and spawns again.
                float lTimeTillNextSpriteEffect = _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect - _deltaTime;

                if (lTimeTillNextSpriteEffect < 0.0f)
                {
                    // The puff sits at offset (0, 0.3, -1) in the NPC's display frame at 0.4
                    // scale, and is combined with the display transform to get its world position
                    // and scale.
                    Transform lRelativeTransform = new Transform();
                    lRelativeTransform.mOrientation = Quaternion.Identity;
                    lRelativeTransform.mTranslation = new Vector3(0.0f, 0.3f, -1.0f);
                    lRelativeTransform.mScale = 0.4f;
                    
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


        /// <summary>
        /// Undoes ControlNPC: it rebinds the energy-mode materials that match the NPC's type, then
        /// detaches the hitbox before removing it. Both fields are nulled so no stale handle stays
        /// on the NPC.
        /// </summary>
        static void ExitState(NPC _npc)
        {
            if (_npc.mType == NPCType.SuperHerby)
            {
                NPCMaterialHelper.SetSuperHerbyMaterials(_npc.mEnergyMode, _npc.mSceneModel);
            }

            else
            {
                NPCMaterialHelper.SetHerbyMaterials(_npc.mEnergyMode, _npc.mSceneModel);
            }

            DynamicsScene lDynamicsScene = _npc.mGameplayContext.GetWorld("Main").mDynamicsScene;
            lDynamicsScene.DetachCollidable(_npc.mAttackCollidableAttachment);
            lDynamicsScene.Remove(_npc.mAttackCollidable);
            _npc.mAttackCollidableAttachment = null;
            _npc.mAttackCollidable = null;
        }
    }
}
