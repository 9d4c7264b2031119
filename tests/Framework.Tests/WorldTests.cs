/*
 * Builds a world definition holding one entry of each kind, saves it as XML to memory and loads it
 * back, then builds a World from the loaded copy inside mHost.RunUntil and checks that every entry
 * turned into a linked world object. Loading goes through an AssetManager session: the world's
 * asset requests are queued from the definition, flushed once, and the world is polled until it
 * stops loading. The session is freed at the end.
 */
using System.IO;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Microsoft.Xna.Framework;
using Xunit;

namespace Framework.Tests
{
	[Collection( "Game" )]
	public class WorldTests
	{
		private readonly GameHost mHost;

		public WorldTests( GameHost _host ) { mHost = _host; }

		[Fact]
		public void DefinitionSavedAsXmlBuildsItsWorldOnceLoaded()
		{
			WorldDefinition definition = new WorldDefinition();
			// Capacities for the graphics scene; the checks below need room for only one static
			// model, one dynamic model and one animation.
			definition.mGraphicsSceneParams = new GraphicsSceneParams { mMaxStaticModels = 4, mMaxDynamicModels = 4, mMaxAnimations = 2,
				mMaxDirectionalLights = 1, mMaxRenderedModels = 8, mMaxRenderedAnimations = 2, mMaxCasterModels = 8 };
			definition.mDynamicsSceneParams = new DynamicsSceneParams { mMaxDynamicObjects = 4, mMaxCollidableObjects = 4, mMaxCollidableAttachments = 4 };
			definition.mSpacePartitionParams.mBoundingBox = new BoundingBox( new Vector3( -200, -100, -50 ), new Vector3( 200, 100, 50 ) );
			// Floor names this entry through mAnimationDataIdentifier "Anim", which is why
			// floor.mAnimation is expected to be set after loading.
			definition.mAnimationData.Add( new AnimationDataDefinition { mIdentifier = "Anim", mAssetUrl = "Game.Content\\Animations\\Life" } );
			Transform transform = new Transform { mScale = 1, mOrientation = Quaternion.Identity };
			definition.mStaticModels.Add( new StaticModelDefinition { mIdentifier = "Floor", mAssetUrl = "Game.Content\\Models\\Box",
				mRenderOptions = 3, mTransform = transform, mCollisionType = 1, mCollidesWithTypes = 2, mAnimationDataIdentifier = "Anim" } );
			definition.mDynamicModels.Add( new DynamicModelDefinition { mIdentifier = "Crate", mAssetUrl = "Game.Content\\Models\\Box",
				mRenderOptions = 1, mTransform = transform, mCollisionType = 2, mCollidesWithTypes = 1, mApplyGravity = true, mMass = 1 } );
			definition.mDirectionalLights.Add( new DirectionalLightDefinition { mIdentifier = "Sun", mPosition = new Vector3( 1, 2, 3 ) } );
			MemoryStream stream = new MemoryStream();
			definition.SaveAsXml( stream );
			stream.Position = 0;
			WorldDefinition loaded = WorldDefinition.LoadFromXml( stream );
			// Only the bounding box is compared after the XML round trip; the world built from the
			// loaded copy tests the rest.
			Assert.Equal( definition.mSpacePartitionParams.mBoundingBox, loaded.mSpacePartitionParams.mBoundingBox );

			AssetManager assetManager = Singleton<AssetManager>.GetInstance();
			AssetSession session = assetManager.GetNewSession();
			World world = null;
			mHost.RunUntil( () =>
			{
				// The null check makes construction and the request flush happen on the first call
				// only, while later calls just poll the load.
				if( world == null )
				{
					world = new World( mHost.GraphicsDevice, mHost.mThreadCoworker, session, ref loaded.mGraphicsSceneParams,
						ref loaded.mDynamicsSceneParams, ref loaded.mSpacePartitionParams );
					World.CreateAssetRequestsFromDefinition( world, loaded );
					assetManager.FlushRequestBatches( session );
				}
				world.PollLoading();
				return !world.IsLoading();
			} );

			WorldStaticModel floor = world.mWorldStaticModels["Floor"];
			WorldDynamicModel crate = world.mWorldDynamicModels["Crate"];
			Assert.NotNull( world.mWorldAnimationData["Anim"] );
			Assert.NotNull( floor.mAnimation );
			Assert.NotNull( floor.mCollidable );
			Assert.NotNull( crate.mCollidableAttachment );
			// The crate's dynamics object must be the same instance that moves its graphics model,
			// or physics would not show on screen.
			Assert.Same( crate.mDynamicObject, crate.mDynamicModel.mTransformedObject );
			Assert.Equal( new Vector3( 1, 2, 3 ), world.mWorldDirectionalLights["Sun"].mPosition );
			// One each in the graphics scene shows each definition entry was added exactly once.
			Assert.Equal( 1, world.mGraphicsScene.StaticModelCount );
			Assert.Equal( 1, world.mGraphicsScene.DynamicModelCount );
			Assert.Equal( 1, world.mGraphicsScene.AnimationCount );
			assetManager.FreeSession( session );
		}
	}
}
