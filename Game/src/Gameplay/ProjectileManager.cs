/*
 * Pools projectiles in a fixed-capacity container and ties each one to a dynamic object, a
 * bouncing collidable and an instanced model in the world named "Main". The shared model asked for
 * in RequestAssets must be loaded before AddProjectile runs, since every projectile reads its
 * collision polygon, mesh and bounds. FixedTimeStepUpdate walks the used slots. It turns any
 * projectile that hit something into a coloured explosion sprite and removes any that is too far
 * from the human player. RemoveProjectile undoes each scene registration and returns the slot;
 * Reset applies it to every used slot.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay.Players;
namespace Game.Gameplay
{
	internal sealed class ProjectileManager
	{
		#region Constants

		/// <summary>
		/// Compared against a squared distance, so the actual radius is the square root of 200,
		/// about 14.1 units.
		/// </summary>
		private const float RemoveDistanceSquared = 200.0f;

		#endregion

		#region Nested Data Types

		/// <summary>
		/// Holds the scene objects one pooled slot owns. mContainerIndex from the base class is
		/// what RemoveProjectile hands back to the pool.
		/// </summary>
		private sealed class Projectile : ContainedObject
		{
			public DynamicModel mDynamicModel;
			public DynamicObject mDynamicObject;
			public Collidable mCollidable;
			public CollidableAttachment mCollidableAttachment;

			// Constructor
			public Projectile(ushort _containerIndex) :
				base(_containerIndex)
			{
			}
		}

		#endregion

		#region Instance Members

		private readonly PreAllocatedContainer<Projectile> mProjectiles;
		private readonly GameplayContext mGameplayContext;
		private readonly ReferenceObject<BELRAVELModel> mProjectileModel;

		// Constructor
		public ProjectileManager(GameplayContext _gameplayContext, ushort _maxProjectiles)
		{
			mGameplayContext = _gameplayContext;
			mProjectiles = new PreAllocatedContainer<Projectile>(CreateProjectile, _maxProjectiles);
			// Starts with a null value; RequestAssets registers it with the asset batch under the
			// model path.
			mProjectileModel = new ReferenceObject<BELRAVELModel>(null);
		}

		public void RequestAssets(AssetRequestBatch _assetRequestBatch)
		{
			_assetRequestBatch.AddItem(mProjectileModel, "Game.Content\\Models\\Torpedo");
		}

		/// <summary>
		/// AddProjectile does not test capacity itself, so this is the check available to callers.
		/// </summary>
		public bool IsFull()
		{
			return mProjectiles.IsFull();
		}

		public void Reset()
		{
			PreAllocatedContainer<Projectile> projectiles = mProjectiles;

			Projectile[] objectBuffer = projectiles.mObjects;
			for(int i = 0; i < objectBuffer.Length; ++i)
			{
				if(projectiles.mUsedList[i])
					RemoveProjectile(objectBuffer[i]);
			}
		}

		/// <summary>
		/// The energy mode picks both the collision type and the colours. Both modes collide with
		/// Level and Enemy.
		/// </summary>
		public void AddProjectile(ref Vector2 _velocity, ref Transform _initialTransform, EnergyMode _energyMode)
		{
			World world = mGameplayContext.GetWorld("Main");

			BELRAVELModel projectileModel = mProjectileModel.mValue;

			Projectile projectile = mProjectiles.GetFreeObject();

			// Add dynamic object to dynamics scene
			DynamicsScene dynamicsScene = world.mDynamicsScene;
			DynamicObject dynamicObject = dynamicsScene.AddDynamicObject(false, 10.0f, ref _initialTransform);
			dynamicObject.mVelocity = _velocity;
			projectile.mDynamicObject = dynamicObject;

			// Add collidable to dynamics scene
			ushort collisionType, collidesWithTypes;
			if(_energyMode == EnergyMode.Red)
			{
				collisionType = CollisionType.RedPlayerProjectile;
				collidesWithTypes = CollisionType.Level | CollisionType.Enemy;
			}
			else
			{
				collisionType = CollisionType.BluePlayerProjectile;
				collidesWithTypes = CollisionType.Level | CollisionType.Enemy;
			}
			Collidable collidable = dynamicsScene.AddCollidable(collisionType,
				collidesWithTypes,
				CollisionResponseType.Bounce,
				projectileModel.mCollisionPolygon,
				ref _initialTransform);
			projectile.mCollidable = collidable;

			// Attach collidable to dynamic object
			projectile.mCollidableAttachment = dynamicsScene.AttachCollidable(collidable, dynamicObject);

			// Add graphical object to graphics scene
			DynamicModel dynamicModel = world.mGraphicsScene.AddDynamicModel(projectileModel.mModel,
				projectileModel.mMeshPartNames,
				projectileModel.mSkinned,
				RenderOptions.InstancedModel,
				dynamicObject,
				ref projectileModel.mBoundingSphere);
			projectile.mDynamicModel = dynamicModel;

			// Set material effect
			dynamicModel.ClearMaterials();
			// Red gets a pink sphere and a red-leaning point light; blue gets a cyan sphere and a
			// cyan light.
			if(_energyMode == EnergyMode.Red)
			{
				dynamicModel.BindMaterial("Sphere", "BasicColoredOpaque")[0] = new Vector4(1.0f, 0.5f, 0.5f, 1.0f);
				dynamicModel.BindMaterial("PointLight", "PointLight")[0] = new Vector4(2.0f, 1.0f, 1.0f, 2.0f);
			}
			else
			{
				dynamicModel.BindMaterial("Sphere", "BasicColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 1.0f);
				dynamicModel.BindMaterial("PointLight", "PointLight")[0] = new Vector4(0.4f, 2.0f, 2.0f, 2.0f);
			}
		}

		public void FixedTimeStepUpdate()
		{
			GameplayContext gameplayContext = mGameplayContext;
			World world = gameplayContext.GetWorld("Main");
			DynamicsScene dynamicsScene = world.mDynamicsScene;
			SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();

			Player humanPlayer = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);

			PreAllocatedContainer<Projectile> projectiles = mProjectiles;

			Projectile[] objectBuffer = projectiles.mObjects;
			unsafe
			{
				// Pins mUsedList so its flags can be read through a pointer for the whole loop.
				// Removing a projectile only frees its own slot, so the walk can continue.
				fixed(bool* usedList = projectiles.mUsedList)
				{
					for(int i = 0; i != objectBuffer.Length; ++i)
					{
						if(!usedList[i])
							continue;

						Projectile projectile = objectBuffer[i];
						int collidedWithTypes = dynamicsScene.GetCollidedWithTypes(projectile.mCollidable);
						DynamicObject dynamicObject = projectile.mDynamicObject;
						// Any non-None collision ends the projectile. A bounce off level geometry
						// therefore also explodes it.
						if(collidedWithTypes != CollisionType.None)
						{
							Vector3 translation = dynamicObject.mDisplayTransform.mTranslation;
							// Sprite scale is 0.35 times 1.35, which is 0.4725.
							float scale = 0.35f*1.35f;
							string effectName;
							// The colour comes from the collision type set in AddProjectile, which
							// is the only per-projectile record of energy mode.
							if(projectile.mCollidable.mCollisionType == CollisionType.BluePlayerProjectile)
								effectName = "ExplosionBlue";
							else
								effectName = "ExplosionRed";
							spriteEffectManager.AddSpriteEffectRandomRoll(effectName, ref translation, ref scale);
							RemoveProjectile(projectile);
							continue;
						}

						// With no human player, distance culling is skipped. Projectiles then
						// leave only by collision or Reset.
						if(humanPlayer != null)
						{
							float distanceSquared;
							Vector3.DistanceSquared(ref dynamicObject.mInternalTransform.mTranslation, ref humanPlayer.mDynamicObject.mInternalTransform.mTranslation, out distanceSquared);
							if(distanceSquared > RemoveDistanceSquared)
								RemoveProjectile(projectile);
						}
					}
				}
			}
		}

		#endregion

		#region Methods

		private void RemoveProjectile(Projectile _projectile)
		{
			// Remove projectile from dynamics scene
			World world = mGameplayContext.GetWorld("Main");
			DynamicsScene dynamicsScene = world.mDynamicsScene;
			GraphicsScene graphicsScene = world.mGraphicsScene;

			// Detach runs before the attached objects are removed. Afterwards, nulling the fields
			// leaves the pooled instance with no references to removed scene objects.
			dynamicsScene.DetachCollidable(_projectile.mCollidableAttachment);
			dynamicsScene.Remove(_projectile.mDynamicObject);
			dynamicsScene.Remove(_projectile.mCollidable);
			graphicsScene.Remove(_projectile.mDynamicModel);
			mProjectiles.FreeObject(_projectile.mContainerIndex);
			_projectile.mCollidableAttachment = null;
			_projectile.mDynamicObject = null;
			_projectile.mCollidable = null;
			_projectile.mDynamicModel = null;
		}

		private static Projectile CreateProjectile(ushort _containerIndex)
		{
			return new Projectile(_containerIndex);
		}

		#endregion
	}
}
