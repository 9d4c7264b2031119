/*
 * Hosts the outro as a nested state machine: loading, the battery-full shot, the gaming shot, then
 * exit. It owns the world, the follow camera and the music cue that its children set. It advances
 * the camera and the world only after loading has finished, and returns to level select when the
 * exit state appears.
 */
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.LevelSelect;
using Microsoft.Xna.Framework.Audio;

namespace Game.OutroStory
{
    internal sealed class OutroStoryState : GameState<MainState>
    {
        public World mWorld;
        public readonly FollowXCamera mFollowXCamera;
        private readonly ChildGameState<OutroStoryState> mChildState;
        public Cue mMusicCue;

        public OutroStoryState(MainState _parent)
            : base(_parent)
        {
            mFollowXCamera = new FollowXCamera();

            mChildState = new ChildGameState<OutroStoryState>(new OutroStoryLoadingState(this));
        }

        public override GameState<MainState> Update(ref float _deltaTime)
        {
            mChildState.Update(ref _deltaTime);
            
            GameState<OutroStoryState> currentState = mChildState.mCurrentState;
            // Checked right after the child update, so the frame in which the exit state appears
            // already switches to level select.
            if (currentState is OutroStoryExitState)
            {
                return new LevelSelectState(mParent, LevelSelectState.NoController, 0);
            }

            // Skipped while loading, because mWorld is still loading then and is null before the
            // loading state's Activate runs.
            if (!(currentState is OutroStoryLoadingState))
            {
                mFollowXCamera.Update(ref _deltaTime);

                mWorld.mDynamicsScene.NoSimulationUpdate();
                mWorld.mGraphicsScene.Update(ref _deltaTime);
            }

            return this;
        }

        protected override void Dispose(bool _disposing)
        {
            if (_disposing)
            {
                // The cue is null if the gaming state never ran.
                if (mMusicCue != null && mMusicCue.IsPlaying)
                {
                    mMusicCue.Stop(AudioStopOptions.AsAuthored);
                }
                
                mMusicCue = null;

                mChildState.Dispose();

                Singleton<AssetManager>.GetInstance().FreeSession(mWorld.mAssetSession);
            }
            base.Dispose(_disposing);
        }
    }
}
