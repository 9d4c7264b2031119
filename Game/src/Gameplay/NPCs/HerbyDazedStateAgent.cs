/*
 * Holds a Herby NPC in a short daze after a hit, with its animation paused and its model bound to
 * flat colors. Once DazeTime has passed, an NPC with life left is restored, shrunk, turned toward
 * the closest human player and sent straight into an attack. Otherwise it is removed from the
 * world with an explosion. Clearing mChildStateAgent on entry means no child agent keeps running
 * during the daze.
 */
using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;


namespace Game.Gameplay.NPCs
{
    sealed class HerbyDazedStateAgent : IStateAgent<NPC>
    {
        const float DazeTime = 500.0f;

        static readonly HerbyDazedStateAgent mInstance = new HerbyDazedStateAgent();


        HerbyDazedStateAgent() { }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;
            _npc.mChildStateAgent = null;

            // Per-state initialization.
            _npc.mState.mDazed.mElapsedTime = 0.0f;
            _npc.mOrientationLerpData.mLerpAmount = 0.0f;
            // The animation is paused rather than replaced, and it resumes from here on recovery.
            // Both material slots are cleared before binding so only the daze colors remain.
            _npc.mAnimation.SetPlayState(false);

            DynamicModel lDynamicModel = _npc.mSceneModel as DynamicModel;
            lDynamicModel.ClearMaterials("Herby");
            lDynamicModel.BindMaterial("Herby", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 0.0f);
            lDynamicModel.ClearMaterials("Glow");
            lDynamicModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

            _npc.Play3DCue("Hit");
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            float lElapsedTime = _npc.mState.mDazed.mElapsedTime + _deltaTime;

            if (lElapsedTime > DazeTime)
            {
                // Shared pointers.
                GameplayContext lGameplayContext = _npc.mGameplayContext;
                DynamicObject lDynamicObject = _npc.mDynamicObject;

                // Zero life points lead to death.
                if (_npc.mLifePoints > 0)
                {
                    // Per-state cleanup.
                    _npc.mAnimation.SetPlayState(true);
                    NPCMaterialHelper.SetSuperHerbyMaterials(_npc.mEnergyMode, _npc.mSceneModel);
                    // Each survived daze multiplies the internal scale by 0.7, so a scale of 1.0
                    // becomes 0.7 and then 0.49.
                    lDynamicObject.mInternalTransform.mScale *= 0.7f;

                    // Set NPC to face the closest human player.
                    float lDistanceSquared;
                    Player lClosestPlayer = lGameplayContext.GetManager<PlayerManager>().GetClosestPlayer(ref lDynamicObject.mInternalTransform.mTranslation, PlayerTypes.Human, out lDistanceSquared);

                    if (lClosestPlayer != null)
                    {
                        // This is true when the player is at a lower X than the NPC. The attack
                        // state reads the flag to choose its hitbox side and target, so the attack
                        // is aimed at that player. With no human player, the flag keeps its
                        // previous value.
                        _npc.mIsPatrolTargetIsA = lDynamicObject.mInternalTransform.mTranslation.X > lClosestPlayer.mDynamicObject.mInternalTransform.mTranslation.X;
                    }

                    // State transition.
                    HerbyAttackingStateAgent.ControlNPC(_npc);
                }

                else
                {
                    // Shared pointers.
                    NPCManager lNPCManager = lGameplayContext.GetManager<NPCManager>();
                    World lWorld = lGameplayContext.GetWorld("Main");
                    GraphicsScene lGraphicsScene = lWorld.mGraphicsScene;
                    DynamicsScene lDynamicsScene = lWorld.mDynamicsScene;
                    DynamicModel lDynamicModel = _npc.mSceneModel as DynamicModel;
                    
                    // Perform NPC death.
                    Transform lRelativeTransform = new Transform();
                    // The explosion is placed one unit above the NPC's display position at 0.6
                    // scale, using the same relative-to-world combine as the cloud puffs.
                    lRelativeTransform.mOrientation = Quaternion.Identity;
                    lRelativeTransform.mTranslation = new Vector3(0.0f, 1.0f, 0.0f);
                    lRelativeTransform.mScale = 0.6f;

                    Transform lAbsoluteTransform = new Transform();
                    Transform.Combine(ref lRelativeTransform, ref lDynamicObject.mDisplayTransform, ref lAbsoluteTransform);
                    
                    ExplosionEffectManager lExplosionEffectManager = lGameplayContext.GetManager<ExplosionEffectManager>();
                    lExplosionEffectManager.AddExplosion(ref lAbsoluteTransform.mTranslation, ref lAbsoluteTransform.mScale, 3);
                    _npc.Play3DCue("HerbyDie");

                    // Teardown removes the model and animation from the graphics scene, then
                    // detaches and removes the body collidable before the dynamic object, and
                    // finally unregisters the NPC from the manager.
                    lGraphicsScene.Remove(lDynamicModel);
                    lGraphicsScene.Remove(_npc.mAnimation);

                    lDynamicsScene.DetachCollidable(_npc.mCollidableAttachment);
                    lDynamicsScene.Remove(_npc.mCollidable);
                    lDynamicsScene.Remove(lDynamicObject);

                    lNPCManager.RemoveNPC(_npc);
                }
            }
            
            else
            {
                _npc.mState.mDazed.mElapsedTime = lElapsedTime;
            }
        }
    }
}
