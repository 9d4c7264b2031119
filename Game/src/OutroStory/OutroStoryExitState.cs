/*
 * Terminal marker state: it does nothing, and OutroStoryState leaves the outro as soon as it
 * appears.
 */
namespace Game.OutroStory
{
    internal sealed class OutroStoryExitState : GameState<OutroStoryState>
    {
        public OutroStoryExitState()
            : base(null)
        {
        }

        public override GameState<OutroStoryState> Update(ref float _deltaTime)
        {
            return this;
        }
    }
}
