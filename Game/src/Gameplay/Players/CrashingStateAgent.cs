/*
 * Plays the knock-back after a dash runs into a wall or ceiling. ControlPlayer zeroes velocity,
 * applies a short impulse up and away from the hit, and fires sprite, light, camera-shake,
 * vibration and sound effects. Update then accumulates time and hands the player to the falling
 * agent after 400, or to the stunned agent on damage.
 */
using System;
using Microsoft.Xna.Framework;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Animation = BELRAVEL.Framework.Graphics.Animation;
using Microsoft.Xna.Framework.Input;

namespace Game.Gameplay.Players
{
    internal sealed class CrashingStateAgent : IStateAgent<Player>
    {
        //
        // Variables
        //

        private static readonly CrashingStateAgent mInstance = new CrashingStateAgent();

        /// <summary>
        /// Shared by all players; it only varies the size of the smash sprite.
        /// </summary>
        private static readonly Random mRandom = new Random();

        //
        // Methods
        //

        private CrashingStateAgent()
        {
        }

        public static void ControlPlayer(
            Player _player,
            float _direction)
        {
            // player state
            //
            _player.mStateAgent = mInstance;
            _player.mState.mCrashing.mElapsedTime = 0;

            // physics
            //
            var dynamicObject = _player.mDynamicObject;
            dynamicObject.mVelocity.Y = 0;
            dynamicObject.mVelocity.X = 0;
            // _direction is the sign of the dash velocity, so the push runs opposite the dash.
            // Direction 1 gives forceX = -15·mass and forceY = 55·mass, each for 40. Scaling by
            // mass keeps the acceleration the same for any mass.
            dynamicObject.mImpulse.mForceX = -_direction * 15.0f * dynamicObject.mMass;
            dynamicObject.mImpulse.mForceY = 55.0f * dynamicObject.mMass;
            dynamicObject.mImpulse.mTimeLeftX = 40;
            dynamicObject.mImpulse.mTimeLeftY = 40;

            // aniamtion
            //
            _player.mAnimationController = null;
            _player.mAnimation.PlayClip((int)PlayerAnimations.Falling, true, 0.0f, 0);

            var context = _player.mGameplayContext;

            // sprite effect
            //
            var spriteTransform = new Transform();
            spriteTransform.mOrientation = Quaternion.Identity;
            spriteTransform.mTranslation = new Vector3(0, 2.0f, 1.0f);
            // Gives a random scale in [0.3, 0.6).
            spriteTransform.mScale = 0.3f + ((float)mRandom.NextDouble() * 0.3f);
            var worldSpriteTransform = new Transform();
            // Combines the local offset with the player's display transform to get a world
            // position. The extra 1 on Z is applied only to that world copy.
            Transform.Combine(
                ref spriteTransform,
                ref dynamicObject.mDisplayTransform,
                ref worldSpriteTransform);

            worldSpriteTransform.mTranslation.Z += 1.0f;
            float spriteEffectRotation = 1.0f;

            context.GetManager<SpriteEffectManager>().AddSpriteEffect(
                "Smash",
                ref worldSpriteTransform.mTranslation,
                ref spriteTransform.mScale,
                ref spriteEffectRotation);

            // light effect
            //
            var lightTransform = new Transform();
            lightTransform.mOrientation = Quaternion.Identity;
            lightTransform.mTranslation = new Vector3(0, 2.0f, 1.0f);
            lightTransform.mScale = 6.0f;
            var worldLightTransform = new Transform();
            Transform.Combine(
                ref lightTransform,
                ref dynamicObject.mDisplayTransform,
                ref worldLightTransform);

            // The W of both light colours is 0.8 of the combined scale, 6 times the display scale.
            var lightColor = new Vector4(2.0f, 2.0f, 1.0f, worldLightTransform.mScale * 0.8f);
            var fadedLightColor = new Vector4(0, 0, 0, worldLightTransform.mScale * 0.8f);

            context.GetManager<LightEffectManager>().AddLightEffect(
                ref worldLightTransform,
                400.0f,
                ref lightColor,
                ref fadedLightColor);

            var amount = new Vector3(0.35f, 0f, 0f);
            context.mShakeCamera.Shake(2, 400.0f, ref amount);

            // A negative direction, from a leftward dash, vibrates right to left.
            var vibrateType = _direction < 0f ? VibrateType.RightToLeft : VibrateType.LeftToRight;
            context.Vibration.Vibrate(vibrateType, 500, 0.1f, 0);

            _player.Play3DCue("Thud");
        }

        void IStateAgent<Player>.Update(
            Player _player,
            ref float _deltaTime)
        {
            // No cleanup is needed before stunning, since ControlPlayer creates nothing that must
            // be removed.
            if (_player.PollForDamage() == true)
            {
                StunnedStateAgent.ControlPlayer(_player, 30.0f);

                return;
            }

            // swap energy mode
            //
            if (_player.ShouldPerformAction(Actions.SwitchEnergyMode) == true)
                _player.SwitchEnergyMode();

            // Time accumulates in the units of the fixed delta; once it passes 400 the player
            // falls with a 50 blend into the falling clip.
            _player.mState.mCrashing.mElapsedTime += _deltaTime;
            if (_player.mState.mCrashing.mElapsedTime > 400.0f)
                FallingStateAgent.ControlPlayer(_player, 50.0f);
        }
    }
}
