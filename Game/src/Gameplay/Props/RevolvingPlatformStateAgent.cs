/*
 * Runs a timed cycle for revolving platforms: Up, then Shaking, then Down, then Raising, then back
 * to Up. Up, Shaking and Down last mUpTime, mShakeTime and mDownTime respectively, and Raising
 * lasts a fixed 200. The platform's collidable is detached and removed when it drops, and a new
 * one is created and attached when Raising ends, so the surface can only be stood on during Up and
 * Shaking. Each transition resets the elapsed time to zero, so at most one transition happens per
 * update.
 */
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;

namespace Game.Gameplay.Props
{
    internal sealed class RevolvingPlatformStateAgent : IStateAgent<Prop>
    {
        #region Private, Enumerated Types

        /// <summary>
        /// Values are stored in the prop state as a byte and cast back in Update.
        /// </summary>
        private enum State : byte
        {
            Shaking,
            Raising,
            Up,
            Down
        }
        #endregion

        #region Private, Constant, Static Fields

        /// <summary>
        /// The rebuilt surface is registered with the unsafe-environment collision type.
        /// </summary>
        private const ushort SurfaceCollidableType = (ushort)CollisionTypes.UnsafeEnvironment;

        private static readonly RevolvingPlatformStateAgent mInstance = new RevolvingPlatformStateAgent();

        #endregion

        #region Construction

        private RevolvingPlatformStateAgent()
        {}

        #endregion

        #region Private, Static Methods

        public static void ControlProp( Prop _prop, float _upTime, float _downTime, float _shakeTime, float _startElapsedTime )
        {
            _prop.mStateAgent = mInstance;
            // Starts in Up, with _startElapsedTime offsetting the first shake. For example, an up
            // time of 3 and a start of 2 begin shaking once a little over 1 more unit has elapsed.
            _prop.mState.mRevolvingPlatform.mCurrentState = (byte)State.Up;
            _prop.mState.mRevolvingPlatform.mUpTime = _upTime;
            _prop.mState.mRevolvingPlatform.mDownTime = _downTime;
            _prop.mState.mRevolvingPlatform.mShakeTime = _shakeTime;
            _prop.mState.mRevolvingPlatform.mElapsedStateTime = _startElapsedTime;
        }

        void IStateAgent<Prop>.Update( Prop _prop, ref float _deltaTime )
        {
            // Time is added before the state test. Transitions then set it to zero rather than
            // subtracting, so any overshoot past a phase's length is dropped.
            _prop.mState.mRevolvingPlatform.mElapsedStateTime += _deltaTime;
            State state = (State)_prop.mState.mRevolvingPlatform.mCurrentState;

            if ( state == State.Raising )
            {
                // Restore collidable.
                if ( _prop.mState.mRevolvingPlatform.mElapsedStateTime > 200.0f )
                {
                    _prop.mState.mRevolvingPlatform.mElapsedStateTime = 0.0f;
                    _prop.mState.mRevolvingPlatform.mCurrentState = (byte)State.Up;

                    DynamicsScene dynamicsScene = _prop.mGameplayContext.GetWorld( "Main" ).mDynamicsScene;

                    // Add collidable.
                    _prop.mCollidable = dynamicsScene.AddCollidable(
                        SurfaceCollidableType,
                        0,
                        CollisionResponseType.Immovable,
                        _prop.mCollisionPolygon,
                        ref _prop.mDynamicObject.mInternalTransform );

                    // The attachment is stored so that the Shaking branch can detach it before
                    // removing the collidable.
                    _prop.mCollidableAttachment = dynamicsScene.AttachCollidable( _prop.mCollidable, _prop.mDynamicObject );
                }
            }
            else if ( state == State.Shaking  )
            {
                // Is time to drop?
                if ( _prop.mState.mRevolvingPlatform.mElapsedStateTime > _prop.mState.mRevolvingPlatform.mShakeTime )
                {
                    _prop.mState.mRevolvingPlatform.mElapsedStateTime = 0.0f;
                    _prop.mState.mRevolvingPlatform.mCurrentState = (byte)State.Down;

                    // Play animation.
                    _prop.mAnimation.PlayClip( "Drop", false, 0.0f, 0.0f );

                    // Play sound.
                    _prop.Play3DCue( "PlatformRotate" );

                    // Remove collidable.
                    DynamicsScene dynamicsScene = _prop.mGameplayContext.GetWorld( "Main" ).mDynamicsScene;
                    // Detaches the collidable first and then removes it, the reverse of the order
                    // used to add it.
                    dynamicsScene.DetachCollidable( _prop.mCollidableAttachment );
                    dynamicsScene.Remove( _prop.mCollidable );
                }
            }
            else if ( state == State.Down  )
            {
                // Is time to raise?
                if ( _prop.mState.mRevolvingPlatform.mElapsedStateTime > _prop.mState.mRevolvingPlatform.mDownTime )
                {
                    _prop.mState.mRevolvingPlatform.mElapsedStateTime = 0.0f;
                    _prop.mState.mRevolvingPlatform.mCurrentState = (byte)State.Raising;

                    // Play animation.
                    _prop.mAnimation.PlayClip( "Raise", false, 0.0f, 0.0f );
                    // Raising plays the same cue as dropping.
                    _prop.Play3DCue( "PlatformRotate" );
                }
            }
            else if ( state == State.Up )
            {
                // Is time to shake?
                if ( _prop.mState.mRevolvingPlatform.mElapsedStateTime > _prop.mState.mRevolvingPlatform.mUpTime )
                {
                    _prop.mState.mRevolvingPlatform.mElapsedStateTime = 0.0f;
                    _prop.mState.mRevolvingPlatform.mCurrentState = (byte)State.Shaking;

                    // Play animation.
                    _prop.mAnimation.PlayClip( "Shake", true, 0.0f, 0.0f );
                }
            }
        }

        #endregion
    }
}
