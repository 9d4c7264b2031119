/*
 * Exercises the game's start-up through GameRunner: a plain start reaching the hub's press-start
 * screen and a start with an unknown level name failing. It also drives a ChildGameState by hand
 * to check that it ends once its state yields no successor. Each runner test returns at once when
 * GameRunner.RanInOwnProcess() reports true.
 */
using System;
using Game.LevelSelect;
using Xunit;

namespace Game.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void PlainStartReachesTheHubsPressStartScreen()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            using (var runner = new GameRunner())
            {
                runner.WaitForState<LevelSelectPressStartState>(120);
            }
        }

        [Fact]
        public void UnknownLevelNameThrowsNamingIt()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            // Dispose runs only if construction succeeds. The checks use GetBaseException, so an
            // ArgumentException wrapped in other exceptions still passes, and its message must
            // contain the bad name.
            var exception = Assert.ThrowsAny<Exception>(() => new GameRunner("levelName=NoSuchLevel").Dispose());
            Assert.True(exception.GetBaseException() is ArgumentException, exception.ToString());
            Assert.Contains("NoSuchLevel", exception.GetBaseException().Message);
        }

        private sealed class EndingState : GameState<object>
        {
            public bool mDisposed;
            public EndingState() : base(null) { }
            public override GameState<object> Update(ref float _deltaTime) { return null; }
            protected override void Dispose(bool _disposing) { mDisposed = true; }
        }

        [Fact]
        public void AChildStateThatReturnsNoSuccessorEndsOnTheNextUpdate()
        {
            var state = new EndingState();
            var child = new ChildGameState<object>(state);
            float deltaTime = 16;
            // The first Update reports the child as still running. The second disposes the ending
            // state and reports false, and the third shows the child stays ended.
            Assert.True(child.Update(ref deltaTime));
            Assert.False(child.Update(ref deltaTime));
            Assert.True(state.mDisposed);
            Assert.False(child.Update(ref deltaTime));
        }
    }
}
