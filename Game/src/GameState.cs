/*
 * Defines the base class for a state that is bound to one parent object, stored in mParent when
 * the state is constructed. Subclasses implement Update, which takes the frame time by reference
 * and returns a state of the same parent type. They can override Activate and Dispose(bool); the
 * base versions of both do nothing.
 */
using System;

namespace Game
{
    internal abstract class GameState<ParentType> : IDisposable
    {
        #region Public, Fields

        public readonly ParentType mParent;

        #endregion

        #region Public, IDisposable Methods

        public void Dispose()
        {
            Dispose( true );
            // Once Dispose has run, the finalizer is suppressed, so Dispose(false) is not called a
            // second time for this object.
            GC.SuppressFinalize( this );
        }

        #endregion

        #region Public, Methods

        public abstract GameState<ParentType> Update( ref float _deltaTime );

        #endregion

        #region Public, Virtual Methods

        /// <summary>
        /// Indicates to the state that it is now current and expected to begin updating.
        /// </summary>
        public virtual void Activate()
        {}

        #endregion

        #region Protected, Construction

        protected GameState( ParentType _parent )
        {
            mParent = _parent;
        }

        #endregion

        #region Protected, Virtual Methods

        /// <summary>
        /// Dispose() passes true and the finalizer passes false, so an override can tell an
        /// explicit dispose from finalization.
        /// </summary>
        protected virtual void Dispose( bool _disposing )
        {}

        #endregion

        #region Private, Destructor

        ~GameState()
        {
            Dispose( false );
        }

        #endregion
    }
}
