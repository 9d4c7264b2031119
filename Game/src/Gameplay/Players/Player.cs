/*
 * Keeps a player actor's gameplay data and the rules that read or change it. These cover action
 * gating, fall and damage detection, recording a position free of unsafe environment, energy
 * regeneration and switching between red and blue energy. Animation controllers install themselves
 * into mAnimationController. Materials and collision bits depend on the same inputs: ghost comes
 * before invisibility, and invisibility before energy mode. UpdateMaterials and
 * UpdateCollisionTypes therefore both need calling after mType, mInvisibleTimeLeft or mEnergyMode
 * changes, as SwitchEnergyMode does.
 */
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Audio;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Level;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Gameplay.Players
{
	internal sealed class Player : Actor
	{
		/// <summary>
		/// Upper bound for mEnergyPoints: UpdateEnergy clamps to it and holds the ghost at it.
		/// </summary>
		public const int MaxEnergy = 8;
		/// <summary>
		/// IsFalling needs the Y sampler's delta to exceed this.
		/// </summary>
		public const float FallingDeltaThreshold = 0.05f;
		public IStateAgent<Player> mStateAgent;
		
		public readonly AttachedModel mEnergySphere;
		public readonly AttachedModel mLightSphere;
		
		public readonly FloatSampler mPositionYSampler;
		public readonly FloatSampler mVelocityYSampler;

		public PlayerTypes mType;
		public PlayerState mState;
		public ActionDisabledFlags mActionDisabledFlags;
		public EnergyMode mEnergyMode;
		public ushort mEnergyPoints;
		public short mLifePoints;

		public float mEnergyUpdateDelta;
		public float mInvisibleTimeLeft;

		public bool mForceKill;
		
		public IAnimationController mAnimationController;
		public AnimationControllerState mAnimationControllerState;

		public Cue mCurrentCue;

		internal Player(GameplayContext _gameplayContext, ushort _containerIndex)
			: base(_gameplayContext, _containerIndex)
		{	
			mEnergySphere = new AttachedModel();
			mLightSphere = new AttachedModel();
			mPositionYSampler = new FloatSampler(8);
			mVelocityYSampler = new FloatSampler(2);
		}

		public bool ShouldPerformAction(Actions _action)
		{
			// Each action owns the bit at its numeric value, so an action numbered 3 checks bit 8.
			// ActionDisabledFlags must follow the Actions order.
			ActionDisabledFlags actionDisabledFlag = (ActionDisabledFlags)(1 << (int)_action);
			
			// Check if the action is disabled or cannot be permormed
			if ((mActionDisabledFlags & actionDisabledFlag) != 0)
				return false;

			// Check if enough energy exists for the action
			if ((_action == Actions.DashLeft || _action == Actions.DashRight) && mEnergyPoints < DashingStateAgent.DashEnergy)
				return false;
			else if (_action == Actions.Absorb && mEnergyPoints == 0)
				return false;
			
		    // With every gate passed, the action still happens only if its input is buffered for
		    // this player type.
		    return mGameplayContext.Input.IsActionInBuffer(_action, mType);
		}
		
		public bool IsFalling()
		{
			float minMaxDelta;
			mPositionYSampler.GetMinMaxDelta(out minMaxDelta);
			// If the sampler reports a delta of 0.1, this counts as falling only while Y velocity
			// is negative.
			return minMaxDelta > FallingDeltaThreshold && mDynamicObject.mVelocity.Y < 0;
		}
		
		public bool PollForDamage()
		{
			// A forced kill or a drop below Y = -100 counts as damage without checking collisions.
			if (mForceKill || mDynamicObject.mInternalTransform.mTranslation.Y < -100)
				return true;

			int collisionTypeBits;

			// Damage comes from an enemy attack or from the opposite-energy projectile bit; for
			// example, mode 0 checks ProjectileBlue.
			int oppositeMode = ((byte)mEnergyMode + 1) % 2;
			collisionTypeBits = (1 << (oppositeMode + CollisionTypeBases.ProjectileColor)) | (int)CollisionTypes.EnemyAttack;

			// The result is a bit mask of collision types touched in the Main world's dynamics
			// scene.
			int collidedWithTypes = mGameplayContext.GetWorld("Main").mDynamicsScene.GetCollidedWithTypes(mCollidable);

			if ((collidedWithTypes & collisionTypeBits) != 0)
				return true;

			return false;
		}

		public void SaveSafePosition()
		{
			if (mType == PlayerTypes.Human)
			{
				int collidedWithTypes = mGameplayContext.GetWorld("Main").mDynamicsScene.GetCollidedWithTypes(mCollidable);

				// The position is saved only when no unsafe environment is touched.
				if ((collidedWithTypes & (int)CollisionTypes.UnsafeEnvironment) == 0)
				{
					// Only X and Y are kept, stored on the gameplay context.
					mGameplayContext.mSavedSafePosition = new Vector2(mDynamicObject.mInternalTransform.mTranslation.X, mDynamicObject.mInternalTransform.mTranslation.Y);
				}
			}
		}

		public void UpdateEnergy(ref float _deltaTime, float _incrementInterval, int _increment)
		{
			// no energy updating for the ghost
			if (mType == PlayerTypes.Ghost)
			{
				mEnergyPoints = MaxEnergy;
				return;
			}

			float energyUpdateDelta = mEnergyUpdateDelta + _deltaTime;
			// Only one increment applies per call however much time has built up, and any leftover
			// time is dropped when the accumulator resets to 0.
			if (energyUpdateDelta > _incrementInterval)
			{
				// _increment may be negative, and the result is clamped to 0..8; for example, 7 +
				// 3 gives 10, stored as 8.
				int newEnergy = _increment + mEnergyPoints;

				if (newEnergy > MaxEnergy)
					newEnergy = MaxEnergy;
				else if (newEnergy < 0)
					newEnergy = 0;

				// The cue plays only in a level context and only on the change into full energy,
				// so staying at 8 stays silent.
				if (mGameplayContext is LevelGameplayContext && mEnergyPoints != newEnergy && newEnergy == MaxEnergy)
				{
					Play3DCue("FullyCharged");
				}

				energyUpdateDelta = 0;
				mEnergyPoints = (ushort)newEnergy;
			}
			mEnergyUpdateDelta = energyUpdateDelta;
		}

		public void SwitchEnergyMode()
		{
			// Sets the ChangeEnergy disabled bit, so ShouldPerformAction rejects further switches
			// until something clears it.
			mActionDisabledFlags |= ActionDisabledFlags.ChangeEnergy;

			string flashEffectName;
			string sparkEffectName;
			Vector4 lightEffectPointLightData;

			if (mEnergyMode == EnergyMode.Blue)
			{
				mEnergyMode = EnergyMode.Red;
				flashEffectName = "FlashCircleRed";
				sparkEffectName = "SparkRed";
				lightEffectPointLightData = new Vector4(2.0f, 1.0f, 1.0f, 0);
			}
			else
			{
				mEnergyMode = EnergyMode.Blue;
				flashEffectName = "FlashCircleBlue";
				sparkEffectName = "SparkBlue";
				lightEffectPointLightData = new Vector4(0.4f, 2.0f, 2.0f, 0);
			}

			// Flash and spark sprites appear 1 unit above the display position at scale 1.1.
			float spriteScale = 1.1f;
			Vector3 spriteTranslation = mDynamicObject.mDisplayTransform.mTranslation;
			spriteTranslation.Y += 1;
			SpriteEffectManager spriteEffectManager = mGameplayContext.GetManager<SpriteEffectManager>();
			spriteEffectManager.AddSpriteEffectRandomRoll(flashEffectName, ref spriteTranslation, ref spriteScale);
			spriteEffectManager.AddSpriteEffectRandomRoll(sparkEffectName, ref spriteTranslation, ref spriteScale);

			Transform posTransform;
			posTransform.mTranslation = new Vector3(0, 1, 0);
			posTransform.mOrientation = Quaternion.Identity;
			posTransform.mScale = 6;
			Transform displayTransform = default(Transform);
			Transform.Combine(ref posTransform, ref mDynamicObject.mDisplayTransform, ref displayTransform);

			// The light's W is 0.8 of the combined transform's scale. The second vector keeps that
			// W with zero color, and both go to the light effect with 500.
			lightEffectPointLightData.W = displayTransform.mScale * 0.8f;
			Vector4 lightEffectFadedData = new Vector4(0, 0, 0, lightEffectPointLightData.W);
			LightEffectManager lightEffectManager = mGameplayContext.GetManager<LightEffectManager>();
			lightEffectManager.AddLightEffect(ref displayTransform, 500.0f, ref lightEffectPointLightData, ref lightEffectFadedData);

			// Collision bits and materials are refreshed after the mode flip so both follow the
			// new mode.
			UpdateCollisionTypes();
			UpdateMaterials();
			Play3DCue("PlayerSwitchColor");
		}

		public void UpdateMaterials()
		{
			// Both slots are cleared first so bindings from the previous look do not remain.
			mSceneModel.ClearMaterials("Glow");
			mSceneModel.ClearMaterials("Aiden");

			if (mType == PlayerTypes.Ghost)
			{
				mSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 1.0f, 1.0f, 0.0f);
				mSceneModel.BindMaterial("Aiden", "SkinnedColoredTransparent")[0] = new Vector4(0.0f, 0.0f, 0.0f, 1.0f);
			}
			else if (mInvisibleTimeLeft > 0)
			{
				mSceneModel.BindMaterial("Aiden", "SkinnedColoredTransparent")[0] = new Vector4(0.4f, 0.4f, 0.4f, 0.5f);
				if (mEnergyMode == EnergyMode.Red)
					mSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 0.5f, 0.5f, 0.0f);
				else
					mSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 0.0f);
			}
			else
			{
				// The visible body gets two bindings on the Aiden slot: the GBufferSkinned base,
				// then the material for its color.
				mSceneModel.BindMaterial("Aiden", "GBufferSkinned")[0] = new Vector4(1.0f, 0.0f, 0.0f, 0.0f);
				if (mEnergyMode == EnergyMode.Red)
				{
					mSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 0.5f, 0.5f, 0.0f);
					mSceneModel.BindMaterial("Aiden", "AidenRed")[0] = new Vector4(0.8f, 0.5f, 0.0f, 0.0f);
				}
				else
				{
					mSceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 0.0f);
					mSceneModel.BindMaterial("Aiden", "AidenBlue")[0] = new Vector4(0.8f, 0.5f, 0.0f, 0.0f);
				}
			}
		}
		
		public void UpdateCollisionTypes()
		{
			Collidable collidable = mCollidable;
			
			// Ghost and invisible players collide only with interactive objects and both
			// environment types, with no enemy or projectile bits.
			if (mType == PlayerTypes.Ghost)
			{
				collidable.mCollisionType = (ushort)CollisionTypes.Ghost;
				collidable.mCollidesWithTypes = (ushort)(CollisionTypes.InteractiveObject | CollisionTypes.Environment | CollisionTypes.UnsafeEnvironment);
			}
			else if (mInvisibleTimeLeft > 0)
			{
				collidable.mCollisionType = (ushort)CollisionTypes.PlayerNoColor;
				collidable.mCollidesWithTypes = (ushort)(CollisionTypes.InteractiveObject | CollisionTypes.Environment | CollisionTypes.UnsafeEnvironment);
			}
			else
			{
				// Collides with the opposite-energy projectile bit; mode 0 gives ProjectileBlue.
				int bitOffset = CollisionTypeBases.ProjectileColor + (((int)mEnergyMode + 1) % 2);

				// Visible players collide with every enemy type, enemy attacks, both environment
				// types, interactive objects and only the opposite-color projectile.
				collidable.mCollidesWithTypes = (ushort)((int)(CollisionTypes.EnemyRed | CollisionTypes.EnemyBlue | CollisionTypes.Environment |
					CollisionTypes.UnsafeEnvironment | CollisionTypes.InteractiveObject | 
					CollisionTypes.EnemyNoColor | CollisionTypes.EnemyAttack) | (1 << bitOffset));   //blue or red opposite projectile

				// The player's own type is bit PlayerColor + mode, giving 2 or 4.
				collidable.mCollisionType = (ushort)(1 << ((int)mEnergyMode + CollisionTypeBases.PlayerColor));  // red (2) or blue (4) for now
			}
		}
	}
}
