using System;

namespace Game
{
    // Child state is a state contained by a state and utilized like a stack.
    sealed class ChildGameState<ParentType> : IDisposable
    {

        /// <summary>
        /// The state run on the next Update; a state's Update returns its successor, and null ends
        /// this child state.
        /// </summary>
        public GameState<ParentType> mCurrentState;

        /// <summary>
        /// The state that was current on the previous Update, kept to detect a transition and
        /// dispose the outgoing state after the new one activates.
        /// </summary>
        GameState<ParentType> mLastState;

        public ChildGameState(
            GameState<ParentType> _currentState)
        {
            // Null here differs from the initial state, so the first Update activates it.
            mLastState = null;
            mCurrentState = _currentState;
        }

        // Returns true while this state is being run. Returns false when the state is finished.
        public bool Update(
            ref float _deltaTime)
        {
            // Both are read into locals so the transition check and the later Update use the same
            // pair even though Update reassigns mCurrentState.
            GameState<ParentType> current = mCurrentState;
            GameState<ParentType> last = mLastState;

            // Activate current state if needed
            if (last != current)
            {

                // The new state is activated before the old one is disposed, so anything shared
                // between them stays alive across the switch. A null successor only disposes the
                // old state.
                if (current != null)
                {
                    current.Activate();
                }
                if (last != null)
                {
                    last.Dispose();
                }

            }
            // Recorded before Update runs so a transition returned by this frame's Update is
            // detected on the next call.
            mLastState = current;

            if (current != null)
            {

                // Updates may or may not transition states
                mCurrentState = current.Update(ref _deltaTime);
                // True is returned even when Update just returned null; the caller learns the
                // state finished only on the following call.
                return (true);

            }
            else
            {
                return (false);
            }

        }

        /// <summary>
        /// Disposes both the pending and the previous state without disposing the same object
        /// twice.
        /// </summary>
        public void Dispose()
        {

            // To prevent double-dispose, check if anything is being managed at all.
            if (mLastState != null && mCurrentState != mLastState)
            {
                // Dispose last state if current state is being managed.
                mLastState.Dispose();
            }
            // Cleared so a second Dispose call does nothing.
            mLastState = null;

            if (mCurrentState != null)
            {
                mCurrentState.Dispose();
                mCurrentState = null;
            }

        }

    }
}
