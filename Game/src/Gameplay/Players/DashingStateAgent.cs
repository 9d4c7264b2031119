/*
 * Drives a level horizontal dash. ControlPlayer sets a fixed speed with gravity off, disables the
 * dash action itself and starts a sound. Update runs each fixed tick until damage, a wall or
 * ceiling hit, or, after a minimum time, a released button or empty energy ends the dash. Each
 * exit calls ExitState first, which restores gravity, a small drift, the human's collision types
 * and camera offset, and stops the sound. StunnedStateAgent, CrashingStateAgent or
 * FallingStateAgent then takes over.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Animation = BELRAVEL.Framework.Graphics.Animation;

namespace Game.Gameplay.Players
{
    internal sealed class DashingStateAgent : IStateAgent<Player>
    {
        //
        // Variables
        //

        private static readonly DashingStateAgent mInstance = new DashingStateAgent();

        public const int DashEnergy = 2;
        /// <summary>
        /// Minimum dash time before a release or empty energy can end the dash; it is also the
        /// spacing between cloud sprites.
        /// </summary>
        private const float DashTimeRequirement = 120.0f;

        //
        // Methods
        //

        private DashingStateAgent()
        {
        }

        public static void ControlPlayer(
            Player _player,
            Actions _dashAction)
        {
            // player state
            //
            _player.mStateAgent = mInstance;
            // Sets the bit at the action's index. PlayerManager.FixedTimeStepUpdate walks the same
            // 1 << index bits and clears this one when ActionReEnabling allows. NoMovement, set by
            // AbsorbingStateAgent, is cleared so a dash out of absorbing can move.
            _player.mActionDisabledFlags |= (ActionDisabledFlags)(1 << (int)_dashAction);
            _player.mActionDisabledFlags &= ~ActionDisabledFlags.NoMovement;

            // physics
            //
            var dynamicObject = _player.mDynamicObject;
            // Zeroing vertical impulse and velocity and switching off gravity keep the dash level.
            // The speed comes from DashingSpeed: 2.2 for the human and 1.5 for any other type.
            dynamicObject.mImpulse.mForceY = 0;
            dynamicObject.mVelocity.Y = 0;

            if(_dashAction == Actions.DashLeft)
            {
                _player.FaceLeft(0.08f);
                dynamicObject.mVelocity.X = -DashingStateAgent.DashingSpeed(_player.mType);
            }
                
            else
            {
                _player.FaceRight(0.08f);
                dynamicObject.mVelocity.X = DashingStateAgent.DashingSpeed(_player.mType);
            }

            dynamicObject.mApplyGravity = false;

            // aniamtion
            //
            _player.mAnimationController = null;
            _player.mAnimation.PlayClip((int)PlayerAnimations.Dash, true, 0.0f, 0.0f);

            // set state
            //
            _player.mState.mDashing.mDashAction = _dashAction;
            // Starting at 0 makes the first Update spawn a cloud at once.
            _player.mState.mDashing.mTimeTillNextSpriteEffect = 0.0f;
            _player.mState.mDashing.mDashTime = 0.0f;
            if (_player.mType == PlayerTypes.Human)
            {
                // For the human, the collision type is set by energy mode (the mode's attack bit),
                // so only matching energy treats the dash as that colour. ExitState restores it
                // through UpdateCollisionTypes.
                _player.mCollidable.mCollisionType = (ushort)(1 << ((int)_player.mEnergyMode + CollisionTypeBases.PlayerAttackColor));
                // The camera offset Z is 13 while the human dashes, and ExitState sets it back to
                // 15.
                _player.mGameplayContext.mFollowXCamera.mTargetOffset.Z = 13.0f;
            }

            _player.mCurrentCue = _player.Play3DCue("PlayerDash");
        }

        void IStateAgent<Player>.Update(
            Player _player,
            ref float _deltaTime)
        {
            if (_player.PollForDamage() == true)
            {
                ExitState(_player);
                StunnedStateAgent.ControlPlayer(_player, 30.0f);

                return;
            }

            var context = _player.mGameplayContext;
            var dynamicObject = _player.mDynamicObject;

            // check collisions
            //
            var world = context.GetWorld("Main");
            // Any AllHorizontalAndTop bit means the dash hit something. The crash direction is -1
            // for leftward velocity and 1 otherwise, including 0.
            int horzAndTopCollidedTypes = world.mDynamicsScene.GetCollidedWithTypes(_player.mCollidable);
            if ((horzAndTopCollidedTypes & (int)CollisionTypes.AllHorizontalAndTop) != 0)
            {
                float direction;
                if (dynamicObject.mVelocity.X < 0)
                    direction = -1.0f;
                else
                    direction = 1.0f;

                ExitState(_player);
                CrashingStateAgent.ControlPlayer(_player, direction);

                return;
            }

            // swap energy mode
            //
            if (_player.ShouldPerformAction(Actions.SwitchEnergyMode) == true)
                _player.SwitchEnergyMode();

            if (_player.mType == PlayerTypes.Human)
            {
                // Recomputed after the mode switch above, so switching mid-dash changes the attack
                // colour on the same tick.
                _player.mCollidable.mCollisionType = (ushort)(1 << ((int)_player.mEnergyMode + CollisionTypeBases.PlayerAttackColor));
                _player.UpdateEnergy(
                    ref _deltaTime,
                    80,
                    -1);
            }

            _player.mState.mDashing.mDashTime += _deltaTime;
            // Until more than 120 has passed, the dash goes on even if the button is released or
            // energy is 0. For example, with a fixed delta of 16.7 the check first passes on the
            // eighth tick, at 133.6.
            if (_player.mState.mDashing.mDashTime > DashingStateAgent.DashTimeRequirement)
            {
                // exit state
                //
                // if the player is out of energy or decides to stop dashing
                //
                if (_player.mEnergyPoints == 0 ||
                    !context.Input.IsActionInBuffer(_player.mState.mDashing.mDashAction, _player.mType))
                {
                    ExitState(_player);
                    // DontPlayAnimation stops FallingStateAgent from replacing the clip. The
                    // air-dash clip plays once, then QueueAnimationController moves to the looping
                    // falling clip with a 10 blend.
                    FallingStateAgent.ControlPlayer(_player, FallingStateAgent.DontPlayAnimation);
                    _player.mAnimation.PlayClip((int)PlayerAnimations.AirDash, false, 0.0f, 0.0f);
                    QueueAnimationController.Control(_player, (int)PlayerAnimations.Falling, true, 0, 10.0f);

                    return;
                }
            }

            // add dash effect
            //
            _player.mState.mDashing.mTimeTillNextSpriteEffect -= _deltaTime;
            if (_player.mState.mDashing.mTimeTillNextSpriteEffect <= 0.0f)
            {
                var transform = new Transform();
                transform.mOrientation = Quaternion.Identity;
                transform.mTranslation = new Vector3(0, 2.5f, -1);
                transform.mScale = 0.9f;

                var worldTransform = new Transform();
                Transform.Combine(
                    ref transform,
                    ref dynamicObject.mDisplayTransform,
                    ref worldTransform);

                context.GetManager<SpriteEffectManager>().AddSpriteEffectRandomRoll(
                    "Cloud",
                    ref worldTransform.mTranslation,
                    ref worldTransform.mScale);

                // Resets to the same 120 used as the minimum dash time.
                _player.mState.mDashing.mTimeTillNextSpriteEffect = DashTimeRequirement;
            }
        }

        /// <summary>
        /// The ghost stops dead horizontally. Other types keep a 1.5 drift in the dash direction,
        /// and UpdateCollisionTypes replaces the attack-colour type the human had during the dash.
        /// </summary>
        private static void ExitState(
            Player _player)
        {
            var dynamicObject = _player.mDynamicObject;
            dynamicObject.mApplyGravity = true;
            if(_player.mType == PlayerTypes.Ghost)
                dynamicObject.mVelocity.X = 0;
            else
            {
                if(_player.mState.mDashing.mDashAction == Actions.DashLeft)
                    dynamicObject.mVelocity.X = -1.5f;
                else
                    dynamicObject.mVelocity.X = 1.5f;
                _player.UpdateCollisionTypes();
                _player.mGameplayContext.mFollowXCamera.mTargetOffset.Z = 15;
            }

            // Stops the cue started in ControlPlayer, so mCurrentCue must be set on entry.
            _player.mCurrentCue.Stop(AudioStopOptions.AsAuthored);
            _player.mCurrentCue = null;
        }

        private static float DashingSpeed(PlayerTypes _playerType)
        {
            if(_playerType == PlayerTypes.Human)
                return 2.2f;
            return 1.5f;
        }
    }
}
