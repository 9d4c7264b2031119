namespace Game.LevelSelect
{
    /// <summary>
    /// End state of the hub: LevelSelectState starts mNextLevel, or exits the game when it is null.
    /// </summary>
    internal sealed class LevelSelectExitState : GameState<LevelSelectState>
    {
        public readonly LevelInfo mNextLevel;

        public LevelSelectExitState(LevelInfo _nextLevel) : base(null)
        {
            mNextLevel = _nextLevel;
        }

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            return this;
        }
    }
}
