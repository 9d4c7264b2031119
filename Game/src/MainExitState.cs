/*
 * Terminal main state: it has no parent and its Update returns itself, so once reached the main
 * state machine stays here.
 */
namespace Game
{
    sealed internal class MainExitState
        : GameState<MainState>
    {
        // ------------------------------------------------------------------
        public MainExitState()
            : base(null)
        {

        }

        // ------------------------------------------------------------------
        public override GameState<MainState> Update(ref float _deltaTime)
        {
            return this;
        }
    }
}
