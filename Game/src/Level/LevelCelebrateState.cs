/*
 * Plays the level-complete celebration as a timed sequence and then hands control to a state
 * supplied by the caller. The constructor freezes the scene around the human player: it aims the
 * follow camera, pauses ghost and NPC animation, stops the player's cue, turns them and starts the
 * celebrate clip. It also shows the energy sphere and lowers the music. Each Update advances
 * effects, cameras and graphics with physics skipped and moves through the sub-states. Every
 * transition zeroes the elapsed time, so each threshold counts from the previous step. The last
 * step restores the music volume and returns the resume state.
 */
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.NPCs;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using PlayerClips = Game.Gameplay.Players.PlayerAnimations;

namespace Game.Level
{
    internal sealed class LevelCelebrateState : GameState<LevelState>
    {
        /// <summary>
        /// This is the state returned when the sequence ends; this class only returns it and never
        /// changes it.
        /// </summary>
        private readonly GameState<LevelState> mResumeState;

        /// <summary>
        /// Time since the current sub-state began, zeroed on every transition so each threshold is
        /// measured from the previous step.
        /// </summary>
        private float mElapsedStateTime;

        private SubState mSubState;

        /// <summary>
        /// Steps run strictly in declaration order, and only Update advances them, one step per
        /// transition.
        /// </summary>
        private enum SubState : byte
        {
            PlayWinSound = 0, PlayWarpSound, WarpPlayer, StateDelay
        }

        public LevelCelebrateState(LevelState _parent, GameState<LevelState> _resumeState) : base(_parent)
        {
            mResumeState = _resumeState;
            mSubState = SubState.PlayWinSound;

            // Have camera look at player
            GameplayContext context = _parent.mGameplayContext;
            PlayerManager playerManager = context.GetManager<PlayerManager>();
            Player player = playerManager.GetPlayer(PlayerTypes.Human);
            DynamicObject playerObject = player.mDynamicObject;
            FollowXCamera camera = context.mFollowXCamera;

            // The camera sits 10 units above the player and 8 along Z, with its turn limited to 5
            // degrees.
            camera.mPosition = new Vector3(playerObject.mInternalTransform.mTranslation.X,
                                           playerObject.mInternalTransform.mTranslation.Y + 10,
                                           playerObject.mInternalTransform.mTranslation.Z + 8);
            camera.mOrientation = Quaternion.Identity;
            camera.mMaxTurnAngle = MathHelper.ToRadians(5);
            camera.mTargetOffset = new Vector3(0, 2, 8);

            // Turn off ghost & NPC animations
            Player ghostPlayer = playerManager.GetPlayer(PlayerTypes.Ghost);
            // The ghost is paused only when the manager returns one.
            if (ghostPlayer != null)
            {
                ghostPlayer.mAnimation.SetPlayState(false);
            }

            // All NPC animation is paused as well, so only the player and effects move during the
            // celebration.
            NPCManager npcManager = context.GetManager<NPCManager>();
            npcManager.SetAnimationPlayState(false);

            // Reset the player
            if (player.mCurrentCue != null)
            {
                // Any cue still playing is stopped and cleared. Update later stores the warp cue
                // in the same field.
                player.mCurrentCue.Stop(AudioStopOptions.AsAuthored);
                player.mCurrentCue = null;
            }
            // This sets a fixed yaw of -120 degrees with no pitch or roll, replacing whatever
            // facing the player had.
            playerObject.mInternalTransform.mOrientation = Quaternion.CreateFromYawPitchRoll(
                -MathHelper.ToRadians(120), 0, 0);
            // Update waits for this clip to pass half its progress before playing the win sound.
            player.mAnimation.PlayClip((int) PlayerClips.OneShotCelebrate, false, 0, 0);

            // Create the energy sphere
            AttachedModel energySphere = player.mEnergySphere;
            // The sphere model is created and added only when it isn't already shown; in both
            // cases its material is rebound below.
            if (!energySphere.mIsActive)
            {
                BELRAVELModel shieldModel = playerManager.mShieldModel.mValue;

                energySphere.mOffset.mTranslation = new Vector3(0, 2, 0);
                energySphere.mOffset.mOrientation = Quaternion.Identity;
                // The sphere sits two units above the player at a scale of 2.8.
                energySphere.mOffset.mScale = 2.8f;

                energySphere.UpdateTransforms(player.mDynamicObject);

                World mainWorld = context.GetWorld("Main");
                DynamicModel energySphereModel = mainWorld.mGraphicsScene.AddDynamicModel(
                    shieldModel.mModel, shieldModel.mMeshPartNames, shieldModel.mSkinned, RenderOptions.NoFrustumCulling,
                    energySphere.mTransformedObject, ref shieldModel.mBoundingSphere);
                energySphere.mIsActive = true;
                energySphere.mSceneModel = energySphereModel;
            }

            SceneModel sphereModel = energySphere.mSceneModel;
            // Rebinding here gives the shield a fixed white colour at 0.4 alpha, whether the
            // sphere was just created or already existed.
            sphereModel.ClearMaterials();
            ref Vector4 sphereColor = ref sphereModel.BindMaterial("ABShield", "Aiden_Shield")[0];
            sphereColor = new Vector4(1f, 1f, 1f, 0.4f);

            // Lower the music volume
            SoundManager soundManager = _parent.mParent.mSoundManager;
            AudioCategory musicCategory = soundManager.mAudioEngine.GetCategory("Music");
            // Music drops to 0.2 for the celebration, and the final sub-state sets it back to 1.
            musicCategory.SetVolume(0.2f);
        }

        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            LevelState parent = mParent;
            LevelGameplayContext context = parent.mGameplayContext;

            SpriteEffectManager spriteEffectManager = context.GetManager<SpriteEffectManager>();
            // Effects, cameras and graphics keep advancing while both dynamics scenes skip
            // simulation, so nothing moves under physics.
            spriteEffectManager.Update(ref _deltaTime);
            spriteEffectManager.UpdateTransforms();

            FollowXCamera camera = context.mFollowXCamera;
            camera.Update(ref _deltaTime);
            context.mShakeCamera.Update(ref _deltaTime);

            World mainWorld = context.GetWorld("Main");
            World backgroundWorld = context.GetWorld("Background");
            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            mainWorld.mGraphicsScene.Update(ref _deltaTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);

            // The thresholds below are compared against the summed deltas; 1000 is one second, so
            // deltaTime is taken to be in milliseconds.
            mElapsedStateTime += _deltaTime;
            PlayerManager playerManager = context.GetManager<PlayerManager>();
            Player player = playerManager.GetPlayer(PlayerTypes.Human);

            // The branches are else-if, so at most one step runs per frame. Timeline: the win cue
            // plays when the clip passes 0.5, the warp cue over 1000 later, and the player
            // vanishes over 800 after that. The state resumes after more than 2000 more, at least
            // 3800 after the halfway point.
            if (mSubState == SubState.PlayWinSound)
            {
                float progress = 0;
                player.mAnimation.mMainClipState.GetProgress(out progress);
                if (progress > 0.5f)
                {
                    SoundManager soundManager = parent.mParent.mSoundManager;
                    soundManager.mEffectsBank.PlayCue("Win");
                    mSubState = SubState.PlayWarpSound;
                    mElapsedStateTime = 0;
                }
            }
            else if (mSubState == SubState.PlayWarpSound && mElapsedStateTime > 1000f)
            {
                // The warp cue plays as a 3D cue from the player and is kept in the player's
                // current-cue field.
                player.mCurrentCue = player.Play3DCue("Warp");
                mSubState = SubState.WarpPlayer;
                mElapsedStateTime = 0;
            }
            else if (mSubState == SubState.WarpPlayer && mElapsedStateTime > 800f)
            {
                // Hiding the player's model while the flash and sparks appear one unit above their
                // position makes the player look warped away.
                player.mSceneModel.mRenderOptions = RenderOptions.Invisible;

                // Spawn the white sparkles and circle
                float spawnScale = 1.1f;
                TransformedObject playerTransform = player.mDynamicObject;
                Vector3 spawnPosition = playerTransform.mDisplayTransform.mTranslation;
                spawnPosition.Y += 1;
                spriteEffectManager.AddSpriteEffectRandomRoll("FlashCircleWhite", ref spawnPosition, ref spawnScale);
                spriteEffectManager.AddSpriteEffectRandomRoll("SparkWhite", ref spawnPosition, ref spawnScale);

                // Remove the energy sphere
                AttachedModel energySphere = player.mEnergySphere;

                DynamicsScene mainDynamicsScene = mainWorld.mDynamicsScene;

                // The collidable attachment is detached before the collidable is removed. Each
                // reference is nulled so a later teardown skips the parts already gone.
                energySphere.mIsActive = false;
                if (energySphere.mCollidableAttachment != null)
                {
                    mainDynamicsScene.DetachCollidable(energySphere.mCollidableAttachment);
                    energySphere.mCollidableAttachment = null;
                }
                if (energySphere.mCollidable != null)
                {
                    mainDynamicsScene.Remove(energySphere.mCollidable);
                    energySphere.mCollidable = null;
                }
                if (energySphere.mSceneModel != null)
                {
                    // The sphere model is removed from the main graphics scene, where it was added
                    // in the constructor or earlier.
                    mainWorld.mGraphicsScene.Remove(energySphere.mSceneModel as DynamicModel);
                    energySphere.mSceneModel = null;
                }

                // Shake the camera
                Vector3 movement = new Vector3(0.35f, 0, 0);
                // This gives a horizontal shake of 0.35 along X.
                context.mShakeCamera.Shake(3, 500, ref movement);

                mSubState = SubState.StateDelay;
                mElapsedStateTime = 0;
            }
            else if (mSubState == SubState.StateDelay && mElapsedStateTime > 2000f)
            {
                SoundManager soundManager = parent.mParent.mSoundManager;
                AudioCategory musicCategory = soundManager.mAudioEngine.GetCategory("Music");
                // Music returns to full volume before the caller's state resumes.
                musicCategory.SetVolume(1f);

                return mResumeState;
            }

            // The state stays current until the active step's condition is met.
            return this;
        }
    }
}
