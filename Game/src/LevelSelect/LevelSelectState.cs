/*
 * Top-level state of the level select. It owns the asset session, the gameplay context, the world
 * processor and the music cue, and it runs a child state machine that starts at
 * LevelSelectSavingState. After each child update it checks whether the child has become
 * LevelSelectExitState and, if so, leaves either for the next level or for MainExitState. Dispose
 * stops the music and releases the child states, vibration, players and asset session.
 */
using BELRAVEL.Content.Reading;
using Game.Gameplay;
using Game.Level;
using Microsoft.Xna.Framework.Audio;
using Vibration = Game.Gameplay.ControllerVibration;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectState : GameState<MainState>
    {
        /// <summary>
        /// Sentinel controller index; when it is passed, the constructor skips input setup.
        /// </summary>
        public const byte NoController = 255;

        public readonly AssetSession mAssetSession;
        public readonly LevelSelectGameplayContext mGameplayContext;

        public readonly WorldProcessor mWorldProcessor;

        readonly ChildGameState<LevelSelectState> mChildState;

        public readonly Cue mMusicCue;

        #region Constructors

        public LevelSelectState(MainState _parent, byte _controllerIndex, byte _previousLevelGroup)
            : base(_parent)
        {
            SoundManager soundManager = _parent.mSoundManager;
            this.mMusicCue = soundManager.mMusicBank.GetCue("Main");

            this.mAssetSession = BELRAVEL.Singleton<AssetManager>.GetInstance().GetNewSession();
            this.mGameplayContext = new LevelSelectGameplayContext(soundManager, _parent.mLevelLibrary,
                _parent.mPersistentData, _previousLevelGroup);

            if (_controllerIndex != NoController)
            {
                this.mGameplayContext.InitializeInput(_controllerIndex);
            }

            this.mWorldProcessor = new LevelSelectWorldProcessor(this.mGameplayContext);
            this.mChildState = new ChildGameState<LevelSelectState>(new LevelSelectSavingState(this));
        }

        #endregion

        public override GameState<MainState> Update(ref float _deltaTime)
        {
            this.mChildState.Update(ref _deltaTime);

            GameState<LevelSelectState> currentChild = this.mChildState.mCurrentState;
            LevelSelectExitState exitState = currentChild as LevelSelectExitState;

            if (exitState != null)
            {
                LevelInfo nextLevel = exitState.mNextLevel;
                // A null next level, which the quit menu's exit passes, ends the game with
                // MainExitState; otherwise the level starts with the same controller index.
                return nextLevel == null ? (GameState<MainState>)new MainExitState()
                    : new LevelState(this.mParent, nextLevel, this.mGameplayContext.Input.mControllerIndex,
                    null);
            }

            return this;
        }

        /// <summary>
        /// The music stops first and the child states are disposed next, before the shared
        /// vibration and player manager are reset and the asset session is freed.
        /// </summary>
        protected override void Dispose(bool _disposing)
        {
            if (_disposing)
            {
                if (this.mMusicCue.IsPlaying)
                {
                    this.mMusicCue.Stop(AudioStopOptions.AsAuthored);
                }

                this.mChildState.Dispose();

                LevelSelectGameplayContext gameplayContext = this.mGameplayContext;
                Vibration vibration = gameplayContext.Vibration;

                if (vibration != null)
                {
                    vibration.Reset();
                }

                gameplayContext.GetManager<Gameplay.Players.PlayerManager>().Reset();
                BELRAVEL.Singleton<AssetManager>.GetInstance().FreeSession(this.mAssetSession);
            }

            base.Dispose(_disposing);
        }
    }
}
