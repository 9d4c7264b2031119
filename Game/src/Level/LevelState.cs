/*
 * Top-level state for one level inside the main state machine. It owns the asset session, gameplay
 * context, world processor and music cue, and runs a child state machine that starts with world
 * creation. When the child reaches LevelExitState it leaves for the outro or for level select,
 * based on how many collected bits are set. Disposal stops music, tears down the child, resets
 * players and vibration and frees the session.
 */
using System;
using BELRAVEL.Content.Reading;
using Game.OutroStory;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Level
{
    sealed internal class LevelState
        : GameState<MainState>
    {
        public readonly AssetSession mAssetSession;
        public readonly LevelGameplayContext mGameplayContext;
        public readonly WorldProcessor mWorldProcessor;
        public readonly LevelInfo mLevelInfo;
        /// <summary>
        /// Child machine holding the current level sub-state; the states in this folder return each
        /// other through it.
        /// </summary>
        private readonly ChildGameState<LevelState> mChildState;
        public readonly Cue mMusicCue;

        // ------------------------------------------------------------------
        public LevelState(MainState _parent, LevelInfo _levelInfo, Byte _controllerIndex, String _playerInputUrl)
            : base(_parent)
        {
            mLevelInfo = _levelInfo;
            // Fetched once; LevelRunningState plays it and Dispose stops it.
            mMusicCue = _parent.mSoundManager.mMusicBank.GetCue(_levelInfo.mSoundCue);

            // One session per level, freed in Dispose so the level's assets go with it.
            mAssetSession = BELRAVEL.Singleton<AssetManager>.GetInstance().GetNewSession();
            LevelGameplayContext gameplayContext = new LevelGameplayContext(_controllerIndex, _levelInfo, _parent.mSoundManager, _playerInputUrl);
            mGameplayContext = gameplayContext;

            // The processor is chosen by an exact type-name string in the level info; any other
            // value gets LevelWorldProcessor.
            if (String.Equals(_levelInfo.mProcessor, "Game.Level.DarkWorldProcessor"))
            {
                mWorldProcessor = new DarkWorldProcessor(gameplayContext);
            }
            else
            {
                mWorldProcessor = new LevelWorldProcessor(gameplayContext);
            }

            // The first child state creates the world layers; loading and play follow from there.
            mChildState = new ChildGameState<LevelState>(new LevelCreatingWorldsState(this));
        }

        // ------------------------------------------------------------------
        public override GameState<MainState> Update(ref float _deltaTime)
        {
            mChildState.Update(ref _deltaTime);

            GameState<LevelState> currentState = mChildState.mCurrentState;
            // Checked after the child update, so the frame that reaches LevelExitState is the
            // frame that leaves the level.
            if (currentState is LevelExitState)
            {
                Int32 collectedIotaCount = mParent.mPersistentData.GetCollectedIotaCount();
                // Eighteen or more collected bits lead to the outro; fewer return to level select.
                if (collectedIotaCount > 17)
                {
                    return new OutroStoryState(mParent);
                }
                else
                {
                    // Level select reopens on this level's group with the same controller.
                    return new LevelSelect.LevelSelectState(mParent, mGameplayContext.Input.mControllerIndex, mLevelInfo.mGroupIndex);
                }
            }
            
            return this;
        }

        // ------------------------------------------------------------------
        protected override void Dispose(Boolean _disposing)
        {
            if (_disposing)
            {
                // Stop is only called if the cue is still playing.
                if (mMusicCue.IsPlaying)
                {
                    mMusicCue.Stop(AudioStopOptions.AsAuthored);
                }

                // The child state is disposed before players and vibration are reset and before
                // the session is freed.
                mChildState.Dispose();
                mGameplayContext.GetManager<Gameplay.Players.PlayerManager>().Reset();
                mGameplayContext.Vibration.Reset();

                BELRAVEL.Singleton<AssetManager>.GetInstance().FreeSession(mAssetSession);
            }

            base.Dispose(_disposing);
        }
    }
}
