using System.Reflection;
using BELRAVEL;
using BELRAVEL.Framework;
using Game.Level;
using Game.LevelSelect;
using Game.OutroStory;
using Xunit;

namespace Game.Tests
{
    [Collection("Game")]
    public class OutroTests
    {
        [Fact]
        public void LeavingALevelWith18BitsPlaysTheOutroAndConfirmReturnsToTheHub()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            using (var runner = new GameRunner("levelName=Collect1"))
            {
                runner.Axis(GameRunner.LeftX, 0);
                runner.WaitForState<LevelLoadedState>(120);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelRunningState>();

                // With 18 bits set the level is left as its states leave it: the child turns to
                // LevelExitState (the pause menu's easing runs away at a loaded machine's frame
                // rate). The states update on a worker, so the step waits for it first.
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                object game = typeof(GameRunner).GetField("mGame", flags).GetValue(runner);
                var worker = (ThreadWorker)typeof(BELRAVELGame).GetField("mGameUpdateThreadWorker", flags).GetValue(game);
                runner.RunUntil(() =>
                {
                    worker.Synchronize();
                    runner.mMainState.mPersistentData.mIotaCollected = 0x3FFFF;
                    var child = (ChildGameState<LevelState>)typeof(LevelState).GetField("mChildState", flags).GetValue(runner.States()[0]);
                    child.mCurrentState = new LevelExitState();
                    return true;
                });

                runner.WaitForState<OutroStoryBatteryFullState>();
                runner.WaitForState<OutroStoryGamingState>();
                runner.Frames(10);
                Assert.True(runner.HasState(typeof(OutroStoryGamingState)), "the outro ended without a press");
                runner.RunUntil(() => ((OutroStoryState)runner.States()[0]).mMusicCue.IsPlaying, 10);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectPressStartState>();
            }
        }
    }
}
