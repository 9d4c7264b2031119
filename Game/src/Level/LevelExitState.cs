/*
 * Terminal level state: it is built without a parent and Update always returns itself.
 */
namespace Game.Level
{
    internal sealed class LevelExitState : GameState<LevelState>
    {
        public LevelExitState() : base(null)
        {
        }

        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            return this;
        }
    }
}
