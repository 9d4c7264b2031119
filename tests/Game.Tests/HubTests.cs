using System;
using System.IO;
using System.Reflection;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Game.LevelSelect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    [Collection("Game")]
    public class HubTests
    {
        private readonly ITestOutputHelper mOut;
        public HubTests(ITestOutputHelper _out) { mOut = _out; }

        private static object Field(object _owner, string _name)
        {
            return _owner.GetType().GetField(_name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(_owner);
        }

        private static void WriteSave(uint _bits)
        {
            var data = new PersistentData();
            data.mStorageDevice = StorageDevice.EndShowSelector(StorageDevice.BeginShowSelector(PlayerIndex.One, null, null));
            data.mIotaCollected = _bits;
            data.Save();
        }

        [Fact]
        public void Explore()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using (var runner = new GameRunner())
            {
                WriteSave(0b101);
                runner.WaitForState<LevelSelectPressStartState>(120);
                mOut.WriteLine(sw.ElapsedMilliseconds + " " + string.Join(" > ", runner.StateNames()));
                var ps = runner.States().Find(s => s is LevelSelectPressStartState);
                runner.RunUntil(() => (int)Field(ps, "mSubState") == 1, 60);
                mOut.WriteLine(sw.ElapsedMilliseconds + " waiting for input");
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectRunningState>(30);
                mOut.WriteLine(sw.ElapsedMilliseconds + " " + string.Join(" > ", runner.StateNames()) + " bits " + runner.mMainState.mPersistentData.mIotaCollected);
                var lss = (LevelSelectState)runner.States()[0];
                Player p = null;
                runner.RunUntil(() => { p = lss.mGameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human); return true; });
                Func<string> info = () => sw.ElapsedMilliseconds + " " + p.mDynamicObject.mInternalTransform.mTranslation + " v " + p.mDynamicObject.mVelocity + " " + p.mStateAgent?.GetType().Name;
                runner.Axis(GameRunner.LeftX, -32767);
                runner.RunUntil(() => { mOut.WriteLine(info()); return p.mDynamicObject.mVelocity.X == 0 && p.mDynamicObject.mInternalTransform.mTranslation.X < -82; });
                runner.Button(GameRunner.A, true);
                runner.RunUntil(() => { mOut.WriteLine(info()); return p.mDynamicObject.mInternalTransform.mTranslation.X < -83.7; });
                runner.Axis(GameRunner.LeftX, 0);
                runner.Button(GameRunner.A, false);
                int n = 0;
                runner.RunUntil(() => { mOut.WriteLine(info()); return ++n > 25; });
                var props = (Prop[])Field(Field(lss.mGameplayContext.GetManager<PropManager>(), "mProps"), "mObjects");
                foreach (var pr in props) if (pr != null) mOut.WriteLine("terminal " + pr.mState.mTerminal.mLevelIndex + " " + pr.mState.mTerminal.mIsTerminalActive);
                runner.Press(GameRunner.Y);
                runner.Frames(5);
                mOut.WriteLine(sw.ElapsedMilliseconds + " " + string.Join(" > ", runner.StateNames()));
            }
        }
    }
}
