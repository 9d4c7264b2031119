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

        private static LevelState Level(GameRunner _runner)
        {
            foreach (object state in _runner.States())
                if (state is LevelState level)
                    return level;
            return null;
        }

        private static GameMenu Menu(object _pausedState)
        {
            return (GameMenu)typeof(LevelPausedState).GetField("mGameMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_pausedState);
        }

        private static Player Human(GameRunner _runner)
        {
            return Level(_runner).mGameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
        }

        /// <summary>Plays the recording from the loaded level to the win, then leaves the win menu for the hub.</summary>
        private static void WinsByReplay(string _level, int _levelIndex, string _recording)
        {
            using (var runner = new GameRunner("levelName=" + _level, "replayInput=" + _recording))
            {
                runner.Axis(GameRunner.LeftX, 0);
                runner.WaitForState<LevelLoadedState>(120);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelCelebrateState>(120);
                Assert.Equal(TrinketState.PlayerCollected, Level(runner).mGameplayContext.GetManager<TrinketManager>().LastTrinketState);
                Assert.Equal(1u << _levelIndex, runner.mMainState.mPersistentData.mIotaCollected);
                runner.WaitForState<LevelReplayState>(60);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectState>(60);
            }
        }

        private const GameInputs Right = GameInputs.LeftAnalogRight, Left = GameInputs.LeftAnalogLeft, None = GameInputs.LeftAnalogNone;

        [Fact]
        public void CollectTrinketsIsWonByCollectingEveryTrinketThenTheLastOne()
        {
            // Right past both trinkets and the last one (X 8), then back left over it.
            WinsByReplay("Collect1", 0, Recording("collect", (None, 400), (Right, 520), (Left, 200), (None, 200)));
        }

        [Fact]
        public void PauseResumesOnCancelAndExitReturnsToTheHub()
        {
            using (var runner = new GameRunner("levelName=Collect1"))
            {
                runner.Axis(GameRunner.LeftX, 0);
                runner.WaitForState<LevelLoadedState>(120);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelRunningState>(20);
                runner.Press(GameRunner.Back);
                runner.WaitForState<LevelPausedState>(20);
                runner.Press(GameRunner.B);
                runner.RunUntil(() => Level(runner) != null && runner.States()[1] is LevelRunningState, 20);
                runner.Press(GameRunner.Back);
                runner.WaitForState<LevelPausedState>(20);
                runner.Axis(GameRunner.LeftY, 32767);
                runner.RunUntil(() => Menu(runner.States()[1]).Selection == 2, 20);
                runner.Axis(GameRunner.LeftY, 0);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectState>(60);
            }
        }

        [Fact]
        public void FallingOffRespawnsAtTheSafePositionThenReloadsWhenLivesRunOut()
        {
            using (var runner = new GameRunner("levelName=Collect1"))
            {
                runner.Axis(GameRunner.LeftX, 0);
                runner.WaitForState<LevelLoadedState>(120);
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelRunningState>(20);
                runner.Axis(GameRunner.LeftX, 32767);
                runner.WaitForState<LevelRespawnState>(60);
                Microsoft.Xna.Framework.Vector2 safe = Level(runner).mGameplayContext.mSavedSafePosition;
                runner.RunUntil(() => runner.States()[1] is LevelRunningState, 20);
                Player player = Human(runner);
                Assert.Equal(0, player.mLifePoints);
                Assert.Equal(safe.X, player.mDynamicObject.mInternalTransform.mTranslation.X, 1);
                runner.WaitForState<LevelLoadingState>(60);
                Assert.Equal(-1, player.mLifePoints);
                runner.RunUntil(() => runner.States()[1] is LevelRunningState, 60);
                Assert.Equal(1, Human(runner).mLifePoints);
            }
        }
    }
}
