/*
 * Builds the level's world layers on the asset manager's worker thread while the loading screen
 * shows, then moves on to level loading. The constructor queues the task. Update polls a flag that
 * the task sets with Interlocked after world creation, the in-game wave bank load and an audio
 * engine update have finished. Once the flag is set, Update returns a new LevelLoadingState.
 */
using BELRAVEL;
using BELRAVEL.Content.Reading;
using Game.Gameplay;
using System.Threading;

namespace Game.Level
{
    internal sealed class LevelCreatingWorldsState : GameState<LevelState>
    {
        private CreateWorldLayersTask mCreateWorldLayersTask;

        public LevelCreatingWorldsState(LevelState _parent) : base(_parent)
        {
            mCreateWorldLayersTask = new CreateWorldLayersTask(_parent);

            _parent.mParent.SetLoadingScreenState(LoadingScreenState.Loading);

            AssetManager assetManager = AssetManager.GetInstance();
            ThreadWorker threadWorker = assetManager.mThreadWorker;

            threadWorker.EnqueueTask(mCreateWorldLayersTask);
        }

        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            if (mCreateWorldLayersTask.IsDone)
            {
                return new LevelLoadingState(mParent, true);
            }

            return this;
        }

        private sealed class CreateWorldLayersTask : ITask
        {
            private LevelState mLevelState;
            /// <summary>
            /// This is 0 until Execute finishes and 1 afterwards. It is an int so Interlocked can
            /// write it from the worker thread.
            /// </summary>
            private int mIsDone;

            public CreateWorldLayersTask(LevelState _levelState)
            {
                mLevelState = _levelState;
                mIsDone = 0;
            }

            public bool IsDone
            {
                // The main thread reads this every frame while the task runs elsewhere.
                get { return mIsDone == 1; }
            }

            void ITask.Execute()
            {
                MainState mainState = mLevelState.mParent;

                mLevelState.mGameplayContext.CreateWorldLayers(
                    mainState.mGraphicsDevice, mainState.mThreadCoworker,
                    mLevelState.mAssetSession);

                SoundManager soundManager = mainState.mSoundManager;
                soundManager.LoadInGameWaveBank();
                soundManager.mAudioEngine.Update();

                // The flag is set last, so a true IsDone means all the work above has completed.
                Interlocked.Exchange(ref mIsDone, 1);
            }
        }
    }
}
