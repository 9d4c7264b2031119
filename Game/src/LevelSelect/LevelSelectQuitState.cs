/*
 * Pauses the level select behind a quit menu. The constructor builds a GameMenu on the "QuitMenu"
 * world and gives that world a fixed camera. It also turns the "Music" category down to 0.3 and
 * the "Default" category to 0, and pauses controller vibration. Each Update advances only the menu
 * world in time, while the "Main" and "Background" graphics scenes get a zero delta so they stay
 * frozen on screen. When the menu reports Confirm or Cancel, both audio categories go back to 1.0
 * and the state moves to either the exit state or a short delay before the stored state resumes.
 */
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Vibration = Game.Gameplay.ControllerVibration;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectQuitState : GameState<LevelSelectState>
    {
        /// <summary>
        /// State to return to, through LevelSelectDelayState, on Cancel or on confirming any
        /// selection other than 1.
        /// </summary>
        readonly GameState<LevelSelectState> mResumedState;

        readonly GameMenu mGameMenu;

        #region Constructors

        public LevelSelectQuitState(LevelSelectState _parent, GameState<LevelSelectState> _resumedState)
            : base(_parent)
        {
            mResumedState = _resumedState;

            SoundManager soundManager = _parent.mParent.mSoundManager;
            GameplayContext gameplayContext = _parent.mGameplayContext;
            World world = gameplayContext.GetWorld("QuitMenu");
            this.mGameMenu = new GameMenu(world, soundManager, gameplayContext.Input);

            Vector3 cameraPosition = new Vector3(-0.64f, 1.12f, 5.84f);
            Quaternion cameraOrientation = Quaternion.Identity;
            world.mGraphicsScene.mCamera = new FixedCamera(ref cameraPosition, ref cameraOrientation);

            AudioEngine audioEngine = soundManager.mAudioEngine;
            AudioCategory musicCategory = audioEngine.GetCategory("Music");
            musicCategory.SetVolume(0.3f);
            AudioCategory defaultCategory = audioEngine.GetCategory("Default");
            defaultCategory.SetVolume(0.0f);
            Vibration vibration = gameplayContext.Vibration;
            vibration.Pause();
        }

        #endregion

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            // The menu is updated first so that its result for this frame decides the transition
            // below; the worlds are still refreshed this frame in every case.
            GameMenuResult result = this.mGameMenu.Update(ref _deltaTime);

            LevelSelectState levelSelectState = this.mParent;
            GameplayContext gameplayContext = levelSelectState.mGameplayContext;

            SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();
            spriteEffectManager.UpdateTransforms();

            World gameWorld = gameplayContext.GetWorld("Main");
            World backgroundWorld = gameplayContext.GetWorld("Background");
            World quitMenuWorld = gameplayContext.GetWorld("QuitMenu");

            quitMenuWorld.mDynamicsScene.NoSimulationUpdate();
            gameWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            // A zero delta keeps the paused worlds drawn with current transforms but does not
            // advance them; only the menu world gets the real delta.
            float zeroTime = 0.0f;
            quitMenuWorld.mGraphicsScene.Update(ref _deltaTime);
            gameWorld.mGraphicsScene.Update(ref zeroTime);
            backgroundWorld.mGraphicsScene.Update(ref zeroTime);

            SoundManager soundManager = levelSelectState.mParent.mSoundManager;

            switch (result)
            {
                case GameMenuResult.Confirm:
                {
                    AudioEngine audioEngine = soundManager.mAudioEngine;
                    AudioCategory musicCategory = audioEngine.GetCategory("Music");
                    musicCategory.SetVolume(1.0f);
                    AudioCategory defaultCategory = audioEngine.GetCategory("Default");
                    defaultCategory.SetVolume(1.0f);

                    // Selection 1 ends the level select: an exit state with a null next level
                    // makes LevelSelectState.Update return a MainExitState. Any other selection
                    // resumes play.
                    switch (this.mGameMenu.Selection)
                    {
                        case 1:
                            return new LevelSelectExitState(null);
                        default:
                            return new LevelSelectDelayState(levelSelectState, this.mResumedState, 250.0f);
                    }
                }
                case GameMenuResult.Cancel:
                {
                    AudioEngine audioEngine = soundManager.mAudioEngine;
                    AudioCategory musicCategory = audioEngine.GetCategory("Music");
                    musicCategory.SetVolume(1.0f);
                    AudioCategory defaultCategory = audioEngine.GetCategory("Default");
                    defaultCategory.SetVolume(1.0f);

                    return new LevelSelectDelayState(levelSelectState, this.mResumedState, 250.0f);
                }
            }

            return this;
        }
    }
}
