/*
 * Handles the airborne state. ControlPlayer blocks jumping, cancels vertical impulse and records
 * the starting vertical velocity. Update checks damage and input each fixed tick, tracks the
 * fastest downward speed and detects landing. Input can start a dash or absorbing, switch energy
 * mode, or nudge the player sideways within a speed cap. Landing returns control to
 * MovingStateAgent and saves a safe position; after a hard fall it also plays a dust burst and a
 * thud.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using Animation = BELRAVEL.Framework.Graphics.Animation;

namespace Game.Gameplay.Players
{
    internal sealed class FallingStateAgent : IStateAgent<Player>
    {
        //
        // Variables
        //

        private static readonly FallingStateAgent mInstance = new FallingStateAgent();

        /// <summary>
        /// A sentinel passed as the blend time to keep the current clip; other callers pass real
        /// blend times such as 0, 50 or 150.
        /// </summary>
        public const float DontPlayAnimation = -1.0f;

        public const float MovingImpulseForce = 3.0f;
        public const float MovingImpulseTime = 10.0f;
        public const float MaxMovingSpeed = 1.5f;

        //
        // Methods
        //

        private FallingStateAgent()
        {
        }

        public static void ControlPlayer(
            Player _player,
            float _animationBlendTime)
        {
            // player state
            //
            _player.mStateAgent = mInstance;
            _player.mActionDisabledFlags |= ActionDisabledFlags.Jumping;

            // physics
            //
            var dynamicObject = _player.mDynamicObject;
            dynamicObject.mImpulse.mForceY = 0;
            // Seeds the tracked minimum with the current Y velocity. Update lowers it as the fall
            // speeds up, so a more negative value means a faster drop.
            _player.mState.mFalling.mMaxVelocityY = dynamicObject.mVelocity.Y;

            // aniamtion
            //
            if (_animationBlendTime != FallingStateAgent.DontPlayAnimation)
            {
                _player.mAnimationController = null;
                _player.mAnimation.PlayClip((int)PlayerAnimations.Falling, true, 0.0f, _animationBlendTime);
            }
        }

        void IStateAgent<Player>.Update(
            Player _player,
            ref float _deltaTime)
        {
            if (_player.PollForDamage() == true)
            {
                StunnedStateAgent.ControlPlayer(_player, 30.0f);

                return;
            }

            // Dashing and absorbing start here with no cleanup step, since falling owns no objects
            // that need removing.
            if (ProcessInput(_player) == true)
                return;

            // find smallest falling speed
            var dynamicObject = _player.mDynamicObject;
            // Keeps the most negative Y velocity seen since entering, which is the fastest
            // downward speed.
            if (_player.mState.mFalling.mMaxVelocityY > dynamicObject.mVelocity.Y)
                _player.mState.mFalling.mMaxVelocityY = dynamicObject.mVelocity.Y;

            float velocityYMinMaxDelta = 0.0f;
            // PlayerManager.PostSimulation fills this sampler with Y velocities after each physics
            // step. A min-max delta above 0.05, or a Y velocity of exactly 0, counts as landing.
            _player.mVelocityYSampler.GetMinMaxDelta(out velocityYMinMaxDelta);

            if (velocityYMinMaxDelta > 0.05f ||
                _player.mDynamicObject.mVelocity.Y == 0.0f)
            {
                // slam player to ground
                //
                if (_player.mState.mFalling.mMaxVelocityY < -1.0f)
                {
                    // Only falls whose tracked minimum went below -1 count as a slam. A peak of
                    // -0.8, for example, skips the effects but still returns to moving.
                    float sprayAngle = 0;
                    float sprayScale = 0.5f;
                    var sprayPosition = dynamicObject.mDisplayTransform.mTranslation;
                    sprayPosition.Z += 0.5f;
                    sprayPosition.Y += 0.25f;

                    var impulse = new Impulse();
                    impulse.mTimeLeftX = 200.0f;
                    var spriteEffectManager = _player.mGameplayContext.GetManager<SpriteEffectManager>();

                    // The same impulse drives two clouds from one spot, one pushed with -20 and
                    // one with +20 for 200, so the dust sprays both ways.
                    impulse.mForceX = -20.0f;
                    spriteEffectManager.AddSpriteEffect(
                        "Cloud",
                        ref sprayPosition,
                        ref sprayScale,
                        ref sprayAngle,
                        ref impulse);

                    impulse.mForceX = 20.0f;
                    spriteEffectManager.AddSpriteEffect(
                        "Cloud",
                        ref sprayPosition,
                        ref sprayScale,
                        ref sprayAngle,
                        ref impulse);

                    _player.Play3DCue("Thud");
                }

                // back to moving state
                //
                MovingStateAgent.ControlPlayer(_player);

                // save position of last safe position
                //
                _player.SaveSafePosition();
            }
        }

        private static bool ProcessInput(
            Player _player)
        {
            // begin to dash
            //
            if (_player.ShouldPerformAction(Actions.DashRight) == true)
            {
                DashingStateAgent.ControlPlayer(
                    _player,
                    Actions.DashRight);

                return true;
            }
            else if (_player.ShouldPerformAction(Actions.DashLeft) == true)
            {
                DashingStateAgent.ControlPlayer(
                    _player,
                    Actions.DashLeft);

                return true;
            }

            // begin absorbing
            //
            if (_player.ShouldPerformAction(Actions.Absorb) == true)
            {
                AbsorbingStateAgent.ControlPlayer(_player);

                return true;
            }

            // swap energy mode
            //
            if (_player.ShouldPerformAction(Actions.SwitchEnergyMode) == true)
                _player.SwitchEnergyMode();

            // move horzontally
            //
            var dynamicObject = _player.mDynamicObject;
            float speed = dynamicObject.mVelocity.X;
            // Sideways impulse is added only while speed in that direction is under 1.5. At X =
            // -1.6 moving left adds nothing, though moving right still can. Left is checked first,
            // so it wins when both are held, and scaling by mass gives every mass the same push.
            if (speed > -FallingStateAgent.MaxMovingSpeed &&
                _player.ShouldPerformAction(Actions.MoveLeft) == true)
            {
                dynamicObject.mImpulse.mForceX = -FallingStateAgent.MovingImpulseForce * dynamicObject.mMass;
                dynamicObject.mImpulse.mTimeLeftX = FallingStateAgent.MovingImpulseTime;
                _player.FaceLeft(0.05f);
            }
            else if (speed < FallingStateAgent.MaxMovingSpeed &&
                _player.ShouldPerformAction(Actions.MoveRight) == true)
            {
                dynamicObject.mImpulse.mForceX = FallingStateAgent.MovingImpulseForce * dynamicObject.mMass;
                dynamicObject.mImpulse.mTimeLeftX = FallingStateAgent.MovingImpulseTime;
                _player.FaceRight(0.05f);
            }

            return false;
        }
    }
}
