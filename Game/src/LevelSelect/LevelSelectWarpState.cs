/*
 * Plays the warp-out effect in the level select and then resumes a given state. The constructor
 * moves the follow camera's target offset closer, stops the player's current cue and animation,
 * makes sure the energy-sphere shield model exists and starts the "Warp" cue. Update advances
 * effects, cameras and graphics without stepping physics. Once the camera has closed in, the
 * player is hidden in a burst of sprite effects and a camera shake, and the shield is torn down.
 * After more than 2000 further units of hidden time, the resume state is returned.
 */
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectWarpState : GameState<LevelSelectState>
    {
        readonly GameState<LevelSelectState> mResumeState;

        #region Variables

        float mElapsedHiddenTime;
        /// <summary>
        /// Switches Update from waiting on the camera to counting hidden time; it is set once and
        /// never cleared here.
        /// </summary>
        public bool mPlayerHidden;

        #endregion

        #region Constructors

        public LevelSelectWarpState(LevelSelectState _parent, GameState<LevelSelectState> _resumeState)
            : base(_parent)
        {
            this.mResumeState = _resumeState;
            this.mPlayerHidden = false;

            GameplayContext gameplayContext = _parent.mGameplayContext;
            // This offset is nearer than the (0, 4, 16) that WorldProcessor.ProcessAfterLoad sets,
            // so the camera starts moving in and Update can wait for it to arrive.
            gameplayContext.mFollowXCamera.mTargetOffset = new Vector3(
                4.0f,
                2.0f,
                8.0f);

            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
            Player player = playerManager.GetPlayer(PlayerTypes.Human);

            if (player.mCurrentCue != null)
            {
                player.mCurrentCue.Stop(AudioStopOptions.AsAuthored);
                player.mCurrentCue = null;
            }

            player.mAnimation.SetPlayState(false);

            SceneModel playerShield;
            AttachedModel playerEnergySphere = player.mEnergySphere;
            // An inactive sphere gets a new model built from the shield asset. It is placed 2
            // units above the player at scale 2.8 and added to the "Main" scene. An active
            // sphere's existing model is reused.
            if (!playerEnergySphere.mIsActive)
            {
                BELRAVEL.Content.BELRAVELModel shield = playerManager.mShieldModel.mValue;
                playerEnergySphere.mOffset.mTranslation = new Vector3(0.0f, 2.0f, 0.0f);
                playerEnergySphere.mOffset.mOrientation = Quaternion.Identity;
                playerEnergySphere.mOffset.mScale = 2.8f;
                playerEnergySphere.UpdateTransforms(player.mDynamicObject);

                playerShield = gameplayContext.GetWorld("Main").mGraphicsScene.AddDynamicModel(
                    shield.mModel, shield.mMeshPartNames, shield.mSkinned, RenderOptions.CastShadow,
                    playerEnergySphere.mTransformedObject, ref shield.mBoundingSphere);

                playerEnergySphere.mIsActive = true;
                playerEnergySphere.mSceneModel = playerShield;
            }
            else
            {
                playerShield = playerEnergySphere.mSceneModel;
            }

            // Materials are rebound in both cases, so the shield always shows with 0.4 as the
            // fourth component.
            playerShield.ClearMaterials();
            playerShield.BindMaterial("ABShield", "Aiden_Shield")[0] = new Vector4(1.0f, 1.0f, 1.0f, 0.4f);

            player.mCurrentCue = player.Play3DCue("Warp");
        }

        #endregion

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            LevelSelectGameplayContext gameplayContext = this.mParent.mGameplayContext;

            SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();
            spriteEffectManager.Update(ref _deltaTime);
            spriteEffectManager.UpdateTransforms();

            FollowXCamera followXCamera = gameplayContext.mFollowXCamera;
            followXCamera.Update(ref _deltaTime);
            gameplayContext.mShakeCamera.Update(ref _deltaTime);

            World gameWorld = gameplayContext.GetWorld("Main");
            World backgroundWorld = gameplayContext.GetWorld("Background");

            gameWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            gameWorld.mGraphicsScene.Update(ref _deltaTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);

            if (!this.mPlayerHidden)
            {
                PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
                Player player = playerManager.GetPlayer(PlayerTypes.Human);

                float distanceSquared = 0.0f;
                // The squared distance is compared with 10, which is a distance of about 3.16.
                followXCamera.GetDistanceFromTargetSquared(ref distanceSquared);

                if (distanceSquared < 10.0f)
                {
                    // Runs once: it hides the player and spawns a flash and sparks 1 unit above
                    // the displayed position. It then removes the sphere's collidable attachment,
                    // collidable and scene model, each only if present, and clears each reference.
                    player.mSceneModel.mRenderOptions = RenderOptions.None;

                    float effectScale = 1.1f;
                    Vector3 playerPos = player.mDynamicObject.mDisplayTransform.mTranslation;
                    playerPos.Y += 1.0f;

                    spriteEffectManager.AddSpriteEffectRandomRoll("FlashCircleWhite", ref playerPos, ref effectScale);
                    spriteEffectManager.AddSpriteEffectRandomRoll("SparkWhite", ref playerPos, ref effectScale);

                    AttachedModel playerEnergySphere = player.mEnergySphere;
                    DynamicsScene gameDynamicsScene = gameWorld.mDynamicsScene;

                    playerEnergySphere.mIsActive = false;

                    if (playerEnergySphere.mCollidableAttachment != null)
                    {
                        gameDynamicsScene.DetachCollidable(playerEnergySphere.mCollidableAttachment);
                        playerEnergySphere.mCollidableAttachment = null;
                    }

                    if (playerEnergySphere.mCollidable != null)
                    {
                        gameDynamicsScene.Remove(playerEnergySphere.mCollidable);
                        playerEnergySphere.mCollidable = null;
                    }

                    if (playerEnergySphere.mSceneModel != null)
                    {
                        gameWorld.mGraphicsScene.Remove(playerEnergySphere.mSceneModel as DynamicModel);
                        playerEnergySphere.mSceneModel = null;
                    }

                    Vector3 shakeVariance = new Vector3(0.35f, 0.0f, 0.0f);
                    gameplayContext.mShakeCamera.Shake(3,
                        500.0f, ref shakeVariance);
                    this.mPlayerHidden = true;
                }
            }
            else
            {
                // Time is counted only after hiding, so the whole warp lasts as long as the camera
                // approach plus 2000 of the same delta units.
                this.mElapsedHiddenTime += _deltaTime;

                if (this.mElapsedHiddenTime > 2000.0f)
                {
                    return this.mResumeState;
                }
            }

            return this;
        }
    }
}
