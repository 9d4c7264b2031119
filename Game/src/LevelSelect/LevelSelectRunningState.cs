/*
 * Drives normal play in the level select hub. The constructor lights a HUD trinket for each set
 * bit among the low 19 bits of mIotaCollected, starts the music cue if it is silent and places the
 * player. Each Update runs fixed-step physics for the "Main" world, then the per-frame managers,
 * cameras and graphics. It then picks a transition: a nonzero mSelectedLevelGroupIndex opens
 * LevelSelectMenuState, and a fresh pause press opens LevelSelectQuitState. Both are given this
 * instance to come back to, and Activate resets the HUD camera and the pause latch on return.
 */
using System;
using System.Collections.Generic;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Vibration = Game.Gameplay.ControllerVibration;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectRunningState : GameState<LevelSelectState>
    {
        /// <summary>
        /// Time carried over between frames that has not yet filled a whole fixed simulation step.
        /// </summary>
        float mDeltaTimeAccumulator;

        /// <summary>
        /// Latch that ignores the pause button while it is still held from before this state was
        /// entered or reactivated, so one press does not keep reopening the quit menu.
        /// </summary>
        bool mButtonIsHeld;

        #region Constructors

        public LevelSelectRunningState(LevelSelectState _parent)
            : base(_parent)
        {
            GameplayContext gameplayContext = _parent.mGameplayContext;
            this.mButtonIsHeld = gameplayContext.Input.IsAnyInBuffer(GameInputs.PauseButton);

            PersistentData persistentData = _parent.mParent.mPersistentData;
            World hudWorld = gameplayContext.GetWorld("HUD");

            Dictionary<string, WorldStaticModel> worldStaticModelDictionary = hudWorld.mWorldStaticModels;

            for (int i = 0; i < 19; i++)
            {
                // Bit i marks trinket i; for example a mask of 5 lights trinkets 0 and 2. A model
                // named "Trinket_" plus the index must exist in the HUD world, or the lookup
                // throws.
                if (Convert.ToBoolean(persistentData.mIotaCollected & (uint)(1 << i)))
                {
                    WorldStaticModel worldStaticModel = worldStaticModelDictionary["Trinket_" + i];
                    // The third argument is i / 17, so it differs for each trinket: 0 for trinket
                    // 0, up to about 1.06 for trinket 18.
                    worldStaticModel.mAnimation.PlayClip("SmallFloat", true, (float)i /
                        17.0f, 0.0f);
                    StaticModel staticModel = worldStaticModel.mStaticModel;
                    staticModel.ClearMaterials();
                    staticModel.BindMaterial("Neutron", "SkinnedColoredOpaque")[0]
                        = new Vector4(1.0f, 1.0f, 1.0f, 0.0f);
                    staticModel.BindMaterial("Sphere", "Trinket")[0] =
                        new Vector4(1.0f, 0.2f, 0.0f, 0.0f);
                }
            }

            Cue levelSelectMusic = this.mParent.mMusicCue;
            if (!levelSelectMusic.IsPlaying)
            {
                levelSelectMusic.Play();
            }

            this.ResetPlayer(false);
        }

        #endregion

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            LevelSelectState levelSelectState = this.mParent;
            LevelSelectGameplayContext gameplayContext = levelSelectState.mGameplayContext;
            GameplayInput input = gameplayContext.Input;

            if (this.mButtonIsHeld)
            {
                this.mButtonIsHeld = input.IsAnyInBuffer(GameInputs.PauseButton);
            }

            this.UpdateSimulation(ref _deltaTime);
            this.NoSimulationUpdate(ref _deltaTime);

            // A nonzero index is read and then zeroed, so the menu opens once per selection. This
            // check runs before the pause check, so it wins when both happen in the same frame.
            if (gameplayContext.mSelectedLevelGroupIndex > 0)
            {
                byte selectedLevelGroupIndex = gameplayContext.mSelectedLevelGroupIndex;
                gameplayContext.mSelectedLevelGroupIndex = 0;
                return new LevelSelectMenuState(levelSelectState, this, selectedLevelGroupIndex);
            }

            if (!this.mButtonIsHeld && input.IsAnyInBuffer(GameInputs.PauseButton))
            {
                return new LevelSelectQuitState(levelSelectState, this);
            }

            return this;
        }

        public override void Activate()
        {
            World hudWorld = this.mParent.mGameplayContext.GetWorld("HUD");
            Vector3 cameraPosition = new Vector3(73.8f, 24.6f, 69.4f);
            Quaternion cameraOrientation = Quaternion.Identity;
            hudWorld.mGraphicsScene.mCamera = new FixedCamera(ref cameraPosition,
                ref cameraOrientation);

            // On return the latch starts set, and Update clears it only when the button is absent
            // from the buffer. So at least one frame without pause input must pass before the quit
            // menu can open again.
            this.mButtonIsHeld = true;
        }

        /// <summary>
        /// Stops the human player and moves it either to the fixed spawn point or to 2 units above
        /// "Terminal_" plus the selected index, keeping Z. For example, a terminal at (10, 5) puts
        /// the player at (10, 7). The terminal case also zeroes the index, which keeps Update from
        /// reopening the menu, and always snaps the camera.
        /// </summary>
        void ResetPlayer(bool _snapCamera)
        {
            LevelSelectGameplayContext gameplayContext = this.mParent.mGameplayContext;
            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();

            DynamicObject dynamicObject = playerManager.GetPlayer(PlayerTypes.Human).mDynamicObject;
            dynamicObject.mVelocity = Vector2.Zero;
            Impulse.Zero(ref dynamicObject.mImpulse);

            if (gameplayContext.mSelectedLevelGroupIndex == 0)
            {
                dynamicObject.mInternalTransform.mTranslation = new Vector3(-79.6f, -2.0f, 0.0f);
            }
            else
            {
                StaticModel terminalModel = gameplayContext.GetWorld("Main").mWorldStaticModels[
                    "Terminal_" + gameplayContext.mSelectedLevelGroupIndex].mStaticModel;

                dynamicObject.mInternalTransform.mTranslation.X = terminalModel.mTransform.mTranslation.X;
                dynamicObject.mInternalTransform.mTranslation.Y = terminalModel.mTransform.mTranslation.Y +
                    2.0f;

                gameplayContext.mSelectedLevelGroupIndex = 0;
                _snapCamera = true;
            }

            if (_snapCamera)
            {
                gameplayContext.mFollowXCamera.SnapToTarget();
            }
        }

        void UpdateSimulation(ref float _deltaTime)
        {
            LevelSelectGameplayContext gameplayContext = this.mParent.mGameplayContext;
            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
            PropManager propManager = gameplayContext.GetManager<PropManager>();
            DynamicsScene gameDynamicsScene = gameplayContext.GetWorld("Main").mDynamicsScene;

            this.mDeltaTimeAccumulator += _deltaTime;

            // Runs as many whole fixed steps as the accumulator holds. For example, 2.5 steps'
            // worth of time runs two steps and keeps half a step, which gives EndSimulation an
            // interpolation amount of 0.5.
            while (this.mDeltaTimeAccumulator >= MainState.GameplayFixedDelta)
            {
                this.mDeltaTimeAccumulator -= MainState.GameplayFixedDelta;

                gameDynamicsScene.PrepareSimulation();
                gameDynamicsScene.SimulateFixedStep();

                playerManager.PostSimulation();

                playerManager.FixedTimeStepUpdate();
                propManager.FixedTimeStepUpdate();
            }

            float interpolationAmount = this.mDeltaTimeAccumulator / MainState.GameplayFixedDelta;
            gameDynamicsScene.EndSimulation(ref interpolationAmount);

            Player player = playerManager.GetPlayer(PlayerTypes.Human);
            // Below Y = -90 the player is put back at its start point with the camera snapped.
            if (player.mDynamicObject.mInternalTransform.mTranslation.Y < -90.0f)
            {
                this.ResetPlayer(true);
            }
        }

        /// <summary>
        /// Per-frame work on the variable delta rather than fixed steps: the follow camera updates
        /// before the shake camera, and all graphics scenes update after the managers.
        /// </summary>
        void NoSimulationUpdate(ref float _deltaTime)
        {
            LevelSelectGameplayContext gameplayContext = this.mParent.mGameplayContext;

            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
            playerManager.Update(ref _deltaTime);

            Vibration vibration = gameplayContext.Vibration;
            vibration.Update(ref _deltaTime);

            SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();
            spriteEffectManager.Update(ref _deltaTime);
            spriteEffectManager.UpdateTransforms();

            gameplayContext.GetManager<LightEffectManager>().Update(ref _deltaTime);

            gameplayContext.mFollowXCamera.Update(ref _deltaTime);
            gameplayContext.mShakeCamera.Update(ref _deltaTime);

            World backgroundWorld = gameplayContext.GetWorld("Background");
            World hudWorld = gameplayContext.GetWorld("HUD");

            backgroundWorld.mDynamicsScene.NoSimulationUpdate();
            hudWorld.mDynamicsScene.NoSimulationUpdate();

            hudWorld.mGraphicsScene.Update(ref _deltaTime);
            gameplayContext.GetWorld("Main").mGraphicsScene.Update(ref _deltaTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);
        }
    }
}
