/*
 * Queues the hub's world-layer creation on the asset manager's worker thread as soon as this state
 * is constructed. The state then polls a done flag each frame and moves on to
 * LevelSelectLoadingState once the flag is set.
 */
using BELRAVEL;
using BELRAVEL.Content.Reading;
using System.Threading;

namespace Game.LevelSelect
{
    /// <summary>
    /// Builds the hub's world layers on the asset thread, then moves on to LevelSelectLoadingState.
    /// </summary>
    internal sealed class LevelSelectCreatingWorldsState : GameState<LevelSelectState>
    {
        private readonly CreateWorldLayersTask mCreateWorldLayersTask;

        public LevelSelectCreatingWorldsState(LevelSelectState _parent) : base(_parent)
        {
            mCreateWorldLayersTask = new CreateWorldLayersTask(_parent);
            // The task is queued in the constructor, so building starts before Update first runs.
            AssetManager.GetInstance().mThreadWorker.EnqueueTask(mCreateWorldLayersTask);
        }

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            if (mCreateWorldLayersTask.IsDone)
            {
                return new LevelSelectLoadingState(mParent);
            }

            return this;
        }

        private sealed class CreateWorldLayersTask : ITask
        {
            private readonly LevelSelectState mLevelSelectState;
            /// <summary>
            /// An int so the worker can publish it with Interlocked.Exchange. The game thread reads
            /// it through IsDone.
            /// </summary>
            private int mIsDone;

            public CreateWorldLayersTask(LevelSelectState _levelSelectState)
            {
                mLevelSelectState = _levelSelectState;
            }

            public bool IsDone
            {
                get { return mIsDone == 1; }
            }

            void ITask.Execute()
            {
                LevelSelectState levelSelectState = mLevelSelectState;
                MainState mainState = levelSelectState.mParent;

                // Runs on the worker thread, using the main state's graphics device and thread
                // coworker and the hub's asset session.
                levelSelectState.mGameplayContext.CreateWorldLayers(
                    mainState.mGraphicsDevice, mainState.mThreadCoworker,
                    levelSelectState.mAssetSession);

                // Set only after CreateWorldLayers returns, so Update moves on only once every
                // layer has been added.
                Interlocked.Exchange(ref mIsDone, 1);
            }
        }
    }
}
