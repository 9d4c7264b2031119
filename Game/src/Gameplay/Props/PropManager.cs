/*
 * Pools props and ticks them on a fixed step. Each used prop with a dynamic object has its
 * orientation lerped toward a target, and its state agent, if any, is updated with the stored
 * fixed delta time. InitializeAfterLoad needs the assets from RequestAssets. It places a life
 * pickup and a parts model at the saved death position; only the pickup becomes a prop, driven by
 * LifeStateAgent. Until SetFixedDeltaTime is called, agents receive the field's default of zero.
 */
using Microsoft.Xna.Framework;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
namespace Game.Gameplay.Props
{
	internal sealed class PropManager
	{
		#region Instance Members

		public readonly GameplayContext mGameplayContext;
		private readonly PreAllocatedContainer<Prop> mProps;
		private readonly ReferenceObject<BELRAVELModel> mLifeModel, mPartsModel;
		private readonly ReferenceObject<AnimationData> mLifeAnimationData;
		/// <summary>
		/// Passed to agents by ref. Any change an agent makes is written here and seen by later
		/// props and later ticks.
		/// </summary>
		private float mFixedDeltaTime;

		// Constructor
		public PropManager(GameplayContext _gameplayContext, ushort _maxProps)
		{
			mGameplayContext = _gameplayContext;
			mProps = new PreAllocatedContainer<Prop>(CreateProp, _maxProps);
			mLifeModel = new ReferenceObject<BELRAVELModel>(null);
			mPartsModel = new ReferenceObject<BELRAVELModel>(null);
			mLifeAnimationData = new ReferenceObject<AnimationData>(null);
		}

		public void RequestAssets(AssetRequestBatch _assetRequestBatch)
		{
			_assetRequestBatch.AddItem(mLifeModel, "Game.Content\\Models\\Aiden_Head");
			_assetRequestBatch.AddItem(mPartsModel, "Game.Content\\Models\\Aiden_Parts");
			_assetRequestBatch.AddItem(mLifeAnimationData, "Game.Content\\Animations\\Life");
		}

		public void SetFixedDeltaTime(ref float _fixedDeltaTime)
		{
			mFixedDeltaTime = _fixedDeltaTime;
		}

		public void Reset()
		{
			Prop[] objectBuffer = mProps.mObjects;
			for(int i = 0; i < objectBuffer.Length; ++i)
			{
				if(mProps.mUsedList[i])
					RemoveProp(objectBuffer[i]);
			}
		}

		public void InitializeAfterLoad()
		{
			// Initialize variables
			GameplayContext gameplayContext = mGameplayContext;

			// One transform places the collidable, the life model and the parts model, so all
			// three coincide.
			Transform transform;
			transform.mTranslation = new Vector3(gameplayContext.mSavedDiedPosition.X, gameplayContext.mSavedDiedPosition.Y, 0.0f);
			transform.mScale = 0.4f;
			transform.mOrientation = Quaternion.Identity;

			World world = gameplayContext.GetWorld("Main");

			BELRAVELModel lifeModel = mLifeModel.mValue;

			Collidable collidable = world.mDynamicsScene.AddCollidable(CollisionType.Pickup, CollisionType.Level | CollisionType.Player | CollisionType.Enemy,
				CollisionResponseType.Passthrough, lifeModel.mCollisionPolygon, ref transform);

			StaticModel model = world.mGraphicsScene.AddStaticModel(lifeModel.mModel, lifeModel.mMeshPartNames, lifeModel.mSkinned,
				RenderOptions.InstancedModel, ref lifeModel.mBoundingSphere, ref transform);

			Animation animation = world.mGraphicsScene.AddAnimation();
			animation.SetAnimationData(mLifeAnimationData.mValue);
			model.SetAnimation(animation);

			// Set the Material Effects
			model.BindMaterial("Head", "SkinnedColoredTransparent")[0] = new Vector4(0.0f, 0.0f, 0.0f, 0.5f);
			model.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 0.0f);

			// No dynamic object or attachment is passed, so FixedTimeStepUpdate skips the
			// orientation lerp for this prop and only its agent runs.
			Prop life = AddProp(model, animation, null, collidable, null);
			LifeStateAgent.ControlProp(life);

			// Now add the Aiden parts
			BELRAVELModel partsModel = mPartsModel.mValue;
			// The parts model is not made a prop, so neither Reset nor FixedTimeStepUpdate touches
			// it.
			StaticModel partsModelInstance = world.mGraphicsScene.AddStaticModel(partsModel.mModel, partsModel.mMeshPartNames,
				partsModel.mSkinned, RenderOptions.TransparentModel | RenderOptions.InstancedModel, ref partsModel.mBoundingSphere, ref transform);

			partsModelInstance.BindMaterial("Parts", "GBuffer")[0] = new Vector4(1.0f, 0.0f, 0.0f, 0.0f);
			partsModelInstance.BindMaterial("Parts", "AidenParts")[0] = new Vector4(0.8f, 0.5f, 0.00f, 0.0f);
		}

		public Prop AddProp(SceneModel _sceneModel, Animation _animation, DynamicObject _dynamicObject, Collidable _collidable,
			CollidableAttachment _collidableAttachment)
		{
			Prop prop = mProps.GetFreeObject();

			prop.mSceneModel = _sceneModel;
			prop.mAnimation = _animation;
			prop.mDynamicObject = _dynamicObject;
			prop.mCollidable = _collidable;
			prop.mCollidableAttachment = _collidableAttachment;
			// Without a collidable, mCollisionPolygon stays null, as a fresh slot has it or as
			// RemoveProp left it.
			if(_collidable != null)
				prop.mCollisionPolygon = _collidable.GetCollisionData();
			// An amount of 0 keeps the current orientation in FixedTimeStepUpdate until an agent
			// or caller sets a target and amount.
			prop.mOrientationLerpData.mLerpAmount = 0.0f;
			prop.mOrientationLerpData.mTarget = Quaternion.Identity;

			return prop;
		}

		public void RemoveProp(Prop _prop)
		{
			_prop.mSceneModel = null;
			_prop.mDynamicObject = null;
			_prop.mCollidable = null;
			_prop.mCollidableAttachment = null;
			_prop.mStateAgent = null;
			_prop.mCollisionPolygon = null;

			// Fields are cleared before the slot is freed, so a reused Prop starts without stale
			// scene references.
			mProps.FreeObject(_prop.mContainerIndex);
		}

		public void FixedTimeStepUpdate()
		{
			Prop[] objectBuffer = mProps.mObjects;
			unsafe
			{
				fixed(bool* usedList = mProps.mUsedList)
				{
					for(int i = 0; i != objectBuffer.Length; ++i)
					{
						if(!usedList[i])
							continue;
						Prop prop = objectBuffer[i];

						// Tick orientation lerp
						DynamicObject dynamicObject = prop.mDynamicObject;
						if(dynamicObject != null)
						{
							// Moves the orientation part of the way to the target each tick and
							// writes it back in place. For example, an amount of 0.1 closes a
							// tenth of the remaining gap per step.
							Quaternion.Lerp(ref dynamicObject.mInternalTransform.mOrientation, ref prop.mOrientationLerpData.mTarget,
								prop.mOrientationLerpData.mLerpAmount, out dynamicObject.mInternalTransform.mOrientation);
						}

						// Props without an agent keep only the orientation lerp.
						if(prop.mStateAgent != null)
							prop.mStateAgent.Update(prop, ref mFixedDeltaTime);
					}
				}
			}
		}

		#endregion

		#region Callback Methods

		private Prop CreateProp(ushort _containerIndex)
		{
			return new Prop(mGameplayContext, _containerIndex);
		}

		#endregion
	}
}
