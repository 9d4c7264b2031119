/*
 * Pause menu state for a level. Construction points a fixed camera at the pause menu world, lowers
 * music to 0.3, mutes the default category and pauses vibration. Each Update runs the menu and
 * redraws the frozen level; confirming restores volume and picks by selection to exit, restart or
 * resume, while cancelling resumes. Every way out passes through a 250 unit delay.
 */
using System;
using BELRAVEL.Framework.Graphics;
using Game.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Game.Level
{
    sealed internal class LevelPausedState
        : GameState<LevelState>
    {
        /// <summary>
        /// The state that was running when pause began; resuming returns this same object, so its
        /// accumulator and button flag carry over.
        /// </summary>
        private readonly GameState<LevelState> mResumedState;
        /// <summary>
        /// Reads the same gameplay input as play, so the menu uses the active controller.
        /// </summary>
        private readonly GameMenu mGameMenu;

        // ------------------------------------------------------------------
        public LevelPausedState(LevelState _parent, GameState<LevelState> _resumedState)
            : base(_parent)
        {
            mResumedState = _resumedState;

            SoundManager soundManager = _parent.mParent.mSoundManager;
            GameplayContext gameplayContext = _parent.mGameplayContext;
            BELRAVEL.Framework.Worlds.World pausedMenuWorld = gameplayContext.GetWorld("PauseMenu");
            mGameMenu = new GameMenu(pausedMenuWorld, soundManager, gameplayContext.Input);

            // --- adjust menu camera
            Vector3 translation = new Vector3(-.64f, 1.12f, 5.84f);
            Quaternion rotation = Quaternion.Identity;
            // Fixed camera set on the pause menu world; LevelReplayState sets the same pose on the
            // win menu world.
            pausedMenuWorld.mGraphicsScene.mCamera = new FixedCamera(ref translation, ref rotation);

            // --- adjust sound a bit
            AudioEngine audioEngine = soundManager.mAudioEngine;
            AudioCategory audioCategory = audioEngine.GetCategory("Music");
            // Music drops to 0.3 and Default to 0.0; both are set back to 1.0 on every exit path
            // below.
            audioCategory.SetVolume(0.3f);
            audioCategory = audioEngine.GetCategory("Default");
            audioCategory.SetVolume(0.0f);

            // --- pause vibration
            gameplayContext.Vibration.Pause();
        }

        // ------------------------------------------------------------------
        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            // The menu is updated first so its result is ready for the checks after the redraw.
            GameMenuResult result = mGameMenu.Update(ref _deltaTime);

            LevelState parent = mParent;
            GameplayContext gameplayContext = parent.mGameplayContext;

            // Transforms are refreshed without advancing effects, so sprites stay where they were
            // when pause began.
            gameplayContext.GetManager<SpriteEffectManager>().UpdateTransforms();

            BELRAVEL.Framework.Worlds.World mainWorld = gameplayContext.GetWorld("Main");
            BELRAVEL.Framework.Worlds.World backgroundWorld = gameplayContext.GetWorld("Background");
            BELRAVEL.Framework.Worlds.World pauseMenuWorld = gameplayContext.GetWorld("PauseMenu");
            
            // No dynamics scene simulates while paused.
            pauseMenuWorld.mDynamicsScene.NoSimulationUpdate();
            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            Single noTime = 0.0f;
            pauseMenuWorld.mGraphicsScene.Update(ref _deltaTime);
            // Main and background get zero time so their graphics stay frozen, while the menu
            // world animates with the real delta.
            mainWorld.mGraphicsScene.Update(ref noTime);
            backgroundWorld.mGraphicsScene.Update(ref noTime);

            SoundManager soundManager = parent.mParent.mSoundManager;

            if (result == GameMenuResult.Confirm)
            {
                // --- back to normal sound volume
                AudioEngine audioEngine = soundManager.mAudioEngine;
                AudioCategory audioCategory = audioEngine.GetCategory("Music");
                audioCategory.SetVolume(1.0f);
                audioCategory = audioEngine.GetCategory("Default");
                audioCategory.SetVolume(1.0f);

                switch (mGameMenu.Selection)
                {
                    // Selection 2 exits the level through LevelExitState, which LevelState watches
                    // for.
                    case 2:
                        return new LevelDelayState(parent, new LevelExitState(), 250.0f, LevelDelayOptions.None);
                    case 1:
                        // Selection 1 restarts with a new loading state that does not wait for
                        // input.
                        return new LevelDelayState(parent, new LevelLoadingState(parent, false), 250.0f, LevelDelayOptions.None);
                    default:
                        // Any other selection resumes the paused state.
                        return new LevelDelayState(parent, mResumedState, 250.0f, LevelDelayOptions.None);
                }
            }
            else if (result == GameMenuResult.Cancel)
            {
                // --- back to normal sound volume
                AudioEngine audioEngine = soundManager.mAudioEngine;
                AudioCategory audioCategory = audioEngine.GetCategory("Music");
                audioCategory.SetVolume(1.0f);
                audioCategory = audioEngine.GetCategory("Default");
                audioCategory.SetVolume(1.0f);

                // Cancel resumes exactly like the default confirm choice.
                return new LevelDelayState(parent, mResumedState, 250.0f, LevelDelayOptions.None);
            }

            return this;
        }
    }
}
