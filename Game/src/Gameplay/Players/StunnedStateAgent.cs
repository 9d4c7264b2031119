/*
 * Handles a hit player. ControlPlayer stops the body, bounces it straight up, and plays the fall
 * clip. It also narrows collisions to level geometry and pickups, recolours two materials, adds a
 * light effect, vibrates and plays a hit sound. Update updates energy and adds delta time to an
 * elapsed counter that ControlPlayer zeroes on every new stun. Past 400, it takes one life, or
 * sets life points to -1 when mForceKill is set. It then spawns an explosion and camera shake,
 * sets the model's render options to None, freezes the body and clears mStateAgent.
 */
using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
namespace Game.Gameplay.Players
{
	internal sealed class StunnedStateAgent : IStateAgent<Player>
	{
		#region Private Instance Members

		// Constructor
		private StunnedStateAgent()
		{
		}

		#endregion

		#region Static Members

		private static readonly StunnedStateAgent mInstance = new StunnedStateAgent();

		public static void ControlPlayer(Player _player, float _blendTime)
		{
			// Initialize variables
			DynamicObject dynamicObject = _player.mDynamicObject;

			_player.mStateAgent = mInstance;

			// Bounce on collision
			dynamicObject.mVelocity.Y = 0.0f;
			dynamicObject.mVelocity.X = 0.0f;
			dynamicObject.mImpulse.mForceX = 0.0f;
			// From zero velocity, the only impulse left is upward: 55 times mass for a duration of
			// 40. The horizontal impulse time is zeroed.
			dynamicObject.mImpulse.mForceY = 55.0f*dynamicObject.mMass;
			dynamicObject.mImpulse.mTimeLeftX = 0.0f;
			dynamicObject.mImpulse.mTimeLeftY = 40.0f;

			// Play revive animation
			_player.mAnimationController = null;
			_player.mAnimation.PlayClip((int)PlayerAnimations.Fall, true, 0.0f, _blendTime);

			_player.mState.mStunned.mElapsedTime = 0.0f;
			// While stunned, the player's collidable uses the Level type and reacts only to Level
			// and Pickup.
			_player.mCollidable.mCollisionType = CollisionType.Level;
			_player.mCollidable.mCollidesWithTypes = CollisionType.Level | CollisionType.Pickup;

			// Activate head glow light
			SceneModel sceneModel = _player.mSceneModel;
			sceneModel.ClearMaterials("Glow");
			sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
			sceneModel.ClearMaterials("Aiden");
			sceneModel.BindMaterial("Aiden", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

			Transform glowTransform;
			glowTransform.mOrientation = Quaternion.Identity;
			glowTransform.mTranslation = new Vector3(0.0f, 2.0f, 0.0f);
			glowTransform.mScale = 6.0f;

			Transform combinedGlowTransform = default(Transform);
			// The offset (2 up, scale 6) is combined with the display transform to place the
			// light. The alpha of both colours is 0.8 times the combined scale.
			Transform.Combine(ref glowTransform, ref dynamicObject.mDisplayTransform, ref combinedGlowTransform);

			Vector4 diffuseColor = new Vector4(2.0f, 2.0f, 1.0f, combinedGlowTransform.mScale*0.8f);
			Vector4 fadedColor = new Vector4(0.0f, 0.0f, 0.0f, combinedGlowTransform.mScale*0.8f);
			_player.mGameplayContext.GetManager<LightEffectManager>().AddLightEffect(ref combinedGlowTransform, 400.0f, ref diffuseColor, ref fadedColor);

			// Vibrate
			_player.mGameplayContext.Vibration.Vibrate(VibrateType.Contract, 1000.0f, 0.1f, 0.0f);

			// Play hit sound
			_player.Play3DCue("Hit");
		}

		#endregion

		#region IStateAgent<Player> Members

		void IStateAgent<Player>.Update(Player _player, ref float _deltaTime)
		{
			// Update energy
			_player.UpdateEnergy(ref _deltaTime, 150, 1);

			// Update stunned player
			_player.mState.mStunned.mElapsedTime += _deltaTime;
			// Strict comparison, so the branch fires on the first tick the elapsed total passes
			// 400.
			if(_player.mState.mStunned.mElapsedTime > 400.0f)
			{
				// Kill/decrease life count
				if(_player.mForceKill)
					_player.mLifePoints = -1;
				else
					--_player.mLifePoints;

				// Explode
				Transform transform;
				transform.mOrientation = Quaternion.Identity;
				transform.mTranslation = new Vector3(0.0f, 1.0f, 0.0f);
				transform.mScale = 1.0f;

				Transform combinedTransform = default(Transform);
				Transform.Combine(ref transform, ref _player.mDynamicObject.mDisplayTransform, ref combinedTransform);
				_player.mGameplayContext.GetManager<ExplosionEffectManager>().AddExplosion(ref combinedTransform.mTranslation, ref combinedTransform.mScale, 5);

				// Initiate screen shake and flash
				Vector3 shakeStrength = new Vector3(0.4f, 0.65f, 0.0f);
				_player.mGameplayContext.mShakeCamera.Shake(4, 800.0f, ref shakeStrength);
				_player.mSceneModel.mRenderOptions = RenderOptions.None;

				// Turn off player stuff
				DynamicObject dynamicObject = _player.mDynamicObject;
				// Clearing impulse, gravity and velocity together leaves the body motionless where
				// it exploded. Collision type None takes it out of contact tests.
				Impulse.Zero(ref dynamicObject.mImpulse);
				dynamicObject.mApplyGravity = false;
				dynamicObject.mVelocity = Vector2.Zero;
				_player.mCollidable.mCollisionType = CollisionType.None;

				// Remove Player
				_player.mStateAgent = null;
			}
		}

		#endregion
	}
}
