using System.Reflection;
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
            using (var runner = new GameRunner("levelName=Collect1"))
            {
                runner.Axis(GameRunner.LeftX, 0);
                runner.WaitForState<LevelLoadedState>(120);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelRunningState>();
                runner.RunUntil(() => { runner.mMainState.mPersistentData.mIotaCollected = 0x3FFFF; return true; });

                // Pause menu: Back opens it, item 2 exits the level. The menu reads the pad only
                // once its cursor has settled.
                runner.Press(GameRunner.Back);
                runner.WaitForState<LevelPausedState>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                object menu = typeof(LevelPausedState).GetField("mGameMenu", flags).GetValue(runner.States()[1]);
                FieldInfo inTransition = menu.GetType().GetField("mCursorInTransition", flags);
                var sw = System.Diagnostics.Stopwatch.StartNew(); int n = 0;
                runner.RunUntil(() => { n++; if (n % 10 == 0) { var cur = menu.GetType().GetField("mMenuCursorModel", flags).GetValue(menu); System.Console.WriteLine("DBG " + n + " " + sw.ElapsedMilliseconds + " " + ((BELRAVEL.Framework.Graphics.DynamicModel)cur).mTransformedObject.mInternalTransform.mTranslation); } return n >= 100; });
                for (int i = 0; i < 2; i++)
                {
                    runner.RunUntil(() => !(bool)inTransition.GetValue(menu));
                    runner.Axis(GameRunner.LeftY, short.MaxValue);
                    runner.RunUntil(() => (bool)inTransition.GetValue(menu));
                    runner.Axis(GameRunner.LeftY, 0);
                }
                runner.RunUntil(() => !(bool)inTransition.GetValue(menu));
                runner.Press(GameRunner.A);

                runner.WaitForState<OutroStoryGamingState>();
                runner.Frames(30);
                Assert.True(runner.HasState(typeof(OutroStoryGamingState)), "the outro ended without a press");
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectState>();
            }
        }
    }
}
