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
            var exception = Assert.ThrowsAny<Exception>(() => new GameRunner("levelName=NoSuchLevel").Dispose());
            Assert.True(exception.GetBaseException() is ArgumentException, exception.ToString());
            Assert.Contains("NoSuchLevel", exception.GetBaseException().Message);
        }
    }
}
