/*
 * Waits on a loaded level for a fresh press of A, then plays the confirm cue, hides the loading
 * screen and hands over to the running state.
 */
using BELRAVEL.Framework.Input;
using Game.Gameplay;

namespace Game.Level
{
    sealed internal class LevelLoadedState
        : GameState<LevelState>
    {
        /// <summary>
        /// Edge detector for A: the level starts only on a transition from released to pressed, not
        /// while A stays down.
        /// </summary>
        private bool mButtonAIsHeld;

        // ------------------------------------------------------------------
        public LevelLoadedState(LevelState _parent)
            : base(_parent)
        {
            // Seeded from the current buffer so an A still held from the level select does not
            // start the level on the first frame.
            mButtonAIsHeld = _parent.mGameplayContext.Input.IsAnyInBuffer(GameInputs.A);
            _parent.mParent.SetLoadingScreenState(LoadingScreenState.Done);
        }

        // ------------------------------------------------------------------
        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            bool buttonAIsDown = mParent.mGameplayContext.Input.IsAnyInBuffer(GameInputs.A);

            if (!mButtonAIsHeld && buttonAIsDown)
            {
                // --- start!
                MainState mainState = mParent.mParent;
                mainState.mSoundManager.mEffectsBank.PlayCue("MenuConfirm");
                mainState.SetLoadingScreenState(LoadingScreenState.Off);

                return new LevelRunningState(mParent);
            }

            mButtonAIsHeld = buttonAIsDown;
            return this;
        }
    }
}
