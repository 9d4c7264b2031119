using Game.LevelSelect;

namespace Game
{
    /// <summary>
    /// First state of a plain start. There is no logo content, so it hands straight on to the hub
    /// with no controller chosen yet.
    /// </summary>
    internal sealed class IntroLogoState : GameState<MainState>
    {
        public IntroLogoState(MainState _parent)
            : base(_parent)
        {
        }

        public override GameState<MainState> Update(ref float _deltaTime)
        {
            return new LevelSelectState(mParent, LevelSelectState.NoController, 0);
        }
    }
}
