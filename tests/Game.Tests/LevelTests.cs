using System;
using System.IO;
using BELRAVEL.Framework.Input;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Level;
using Game.LevelSelect;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Levels started with levelName=, won by a replayInput recording (written here), paused, lost.
    /// </summary>
    [Collection("Game")]
    public class LevelTests
    {
        private const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        private const GameInputs Right = GameInputs.LeftAnalogRight, Left = GameInputs.LeftAnalogLeft, None = GameInputs.LeftAnalogNone;
        private const GameInputs SwitchEnergy = GameInputs.B, DashRight = GameInputs.X | GameInputs.LeftAnalogRight;

        /// <summary>An input recording in InputRecorder's layout: one entry per 5 ms step.</summary>
        private static string Recording(string _name, params (GameInputs mInput, int mSteps)[] _parts)
        {
            Directory.CreateDirectory(GameRunner.SaveRoot);
            string path = Path.Combine(GameRunner.SaveRoot, _name + ".rec");
            int frames = 0;
            foreach (var part in _parts)
                frames += part.mSteps;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(frames);
                for (int i = 0; i < frames; ++i)
                    writer.Write(i);
                writer.Write(frames);
                foreach (var part in _parts)
                    for (int i = 0; i < part.mSteps; ++i)
                    {
                        writer.Write((int)part.mInput);
                        writer.Write(16);
                    }
            }
            return path;
        }

        /// <summary>Starts the game with pad 0 attached; A begins the level once it has loaded.</summary>
        private static GameRunner Start(params string[] _arguments)
        {
            var runner = new GameRunner(_arguments);
            runner.Axis(GameRunner.LeftX, 0);
            runner.WaitForState<LevelLoadedState>(120);
            runner.Press(GameRunner.A);
            return runner;
        }

        /// <summary>
        /// A menu cursor settles only at frame times below 50 ms: on a slow machine menus are driven
        /// with one update of 1/60 s per drawn frame.
        /// </summary>
        private static void ShortFrames(GameRunner _runner, bool _on)
        {
            var game = (Microsoft.Xna.Framework.Game)typeof(GameRunner).GetField("mGame", Private).GetValue(_runner);
            _runner.RunUntil(() => { game.MaxElapsedTime = _on ? game.TargetElapsedTime : TimeSpan.FromMilliseconds(500); game.IsFixedTimeStep = _on; return true; });
        }

        private static GameMenu Menu(GameRunner _runner)
        {
            return (GameMenu)_runner.States()[1].GetType().GetField("mGameMenu", Private).GetValue(_runner.States()[1]);
        }

        /// <summary>A menu reads input only once its cursor has settled.</summary>
        private static void WaitForMenu(GameRunner _runner)
        {
            _runner.RunUntil(() => !(bool)typeof(GameMenu).GetField("mCursorInTransition", Private).GetValue(Menu(_runner)), 30);
        }

        private static LevelState Level(GameRunner _runner)
        {
            foreach (object state in _runner.States())
                if (state is LevelState level)
                    return level;
            return null;
        }

        private static Player Human(GameRunner _runner)
        {
            return Level(_runner).mGameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
        }

        private static BELRAVEL.Framework.Graphics.RenderOptions Head(GameRunner _runner, int _index)
        {
            return Level(_runner).mGameplayContext.GetWorld("HUD").mWorldStaticModels["AidenHead_" + _index].mStaticModel.mRenderOptions;
        }

        /// <summary>Plays the recording from the loaded level to the win, then leaves the win menu for the hub.</summary>
        private static void WinsByReplay(string _level, int _levelIndex, string _recording)
        {
            using (var runner = Start("levelName=" + _level, "replayInput=" + _recording))
            {
                runner.WaitForState<LevelCelebrateState>(150);
                Assert.Equal(TrinketState.PlayerCollected, Level(runner).mGameplayContext.GetManager<TrinketManager>().LastTrinketState);
                Assert.Equal(1u << _levelIndex, runner.mMainState.mPersistentData.mIotaCollected);
                runner.WaitForState<LevelReplayState>(60);
                ShortFrames(runner, true);
                WaitForMenu(runner);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectState>(60);
            }
        }

        [Fact]
        public void CollectTrinketsIsWonByCollectingEveryTrinketThenTheLastOne()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            // Right past both trinkets and the last one (X 8), then back left over it.
            WinsByReplay("Collect1", 0, Recording("collect", (None, 400), (Right, 520), (Left, 200), (None, 200)));
        }

        [Fact]
        public void DefeatEnemiesIsWonByDashingIntoEachEnemyInItsColourThenTheLastTrinket()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            // Red, a dash into red Herby from behind as it patrols away; blue, the same into blue
            // Troy; then right to the last trinket (X 16).
            WinsByReplay("Defeat1", 1, Recording("defeat", (SwitchEnergy, 20), (Right, 100), (None, 330), (Right, 110), (DashRight, 150),
                (None, 10), (SwitchEnergy, 20), (None, 215), (Right, 130), (DashRight, 150), (None, 50), (Right, 400), (None, 300)));
        }

        [Fact]
        public void RaceGhostIsWonByReachingTheLastTrinketFirst()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            // Race2 has no ghost recording: its ghost stands still while the player walks over the trinket (X -2).
            WinsByReplay("Race2", 5, Recording("race", (None, 100), (Right, 300), (Left, 150), (None, 100)));
        }

        [Fact]
        public void TheGhostReachingTheLastTrinketFirstKillsThePlayer()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            using (var runner = Start("levelName=Race1"))
            {
                runner.RunUntil(() => Level(runner).mGameplayContext.GetManager<TrinketManager>().LastTrinketState == TrinketState.GhostCollected, 60);
                Player player = Human(runner);
                runner.WaitForState<LevelLoadingState>(60);
                Assert.Equal(-1, player.mLifePoints);
                // The race restarts at once and shows the last trinket again; the extra life left at the
                // last safe position, where the player starts, is picked up.
                runner.WaitForState<LevelEnableTrinketState>(60);
                runner.RunUntil(() => Human(runner).mLifePoints == 2, 60);
            }
        }

        [Fact]
        public void PauseResumesOnCancelAndExitReturnsToTheHub()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            using (var runner = Start("levelName=Collect1"))
            {
                runner.WaitForState<LevelRunningState>(20);
                ShortFrames(runner, true);
                runner.Press(GameRunner.Back);
                runner.WaitForState<LevelPausedState>(20);
                WaitForMenu(runner);
                runner.Press(GameRunner.B);
                runner.RunUntil(() => Level(runner) != null && runner.States()[1] is LevelRunningState, 20);
                runner.Press(GameRunner.Back);
                runner.WaitForState<LevelPausedState>(20);
                runner.Axis(GameRunner.LeftY, 32767);
                runner.RunUntil(() => Menu(runner).Selection == 2, 30);
                runner.Axis(GameRunner.LeftY, 0);
                WaitForMenu(runner);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectState>(60);
            }
        }

        [Fact]
        public void UnpluggingThePadPausesARunningLevel()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            using (var runner = Start("levelName=Collect1"))
            {
                runner.WaitForState<LevelRunningState>(20);
                runner.Unplug();
                runner.WaitForState<LevelPausedState>(20);
            }
        }

        [Fact]
        public void FallingOffTheLeftEdgeRespawnsAtTheSafePositionThenReloadsWhenLivesRunOut()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            using (var runner = Start("levelName=Collect1"))
            {
                runner.WaitForState<LevelRunningState>(20);
                runner.Axis(GameRunner.LeftX, -32767);
                runner.WaitForState<LevelRespawnState>(60);
                Microsoft.Xna.Framework.Vector2 safe = Level(runner).mGameplayContext.mSavedSafePosition;
                runner.RunUntil(() => runner.States()[1] is LevelRunningState, 20);
                Player player = Human(runner);
                Assert.Equal(0, player.mLifePoints);
                Assert.InRange(player.mDynamicObject.mInternalTransform.mTranslation.X, safe.X - 1, safe.X + 1);
                runner.WaitForState<LevelLoadingState>(60);
                Assert.Equal(-1, player.mLifePoints);
                runner.RunUntil(() => runner.States()[1] is LevelRunningState, 60);
                Assert.Equal(1, Human(runner).mLifePoints);
                // The HUD shows a head for each life left (two once the extra life is picked up).
                runner.RunUntil(() => Head(runner, 0) == BELRAVEL.Framework.Graphics.RenderOptions.Render, 10);
                runner.RunUntil(() =>
                {
                    Assert.Equal(Human(runner).mLifePoints > 1 ? BELRAVEL.Framework.Graphics.RenderOptions.Render : BELRAVEL.Framework.Graphics.RenderOptions.None, Head(runner, 1));
                    return true;
                });
            }
        }
    }
}
