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
            using (var runner = new GameRunner())
            {
                runner.WaitForState<LevelSelectPressStartState>(120);
            }
        }

        [Fact]
        public void UnknownLevelNameThrowsNamingIt()
        {
            var exception = Assert.ThrowsAny<Exception>(() => new GameRunner("levelName=NoSuchLevel").Dispose());
            Assert.True(exception.GetBaseException() is ArgumentException, exception.ToString());
            Assert.Contains("NoSuchLevel", exception.GetBaseException().Message);
        }
    }
}
