/*
 * Builds an animation in code, with two bones keyed at three 60 Hz sample times, and plays it on a
 * GraphicsScene in the shared game. Building the scene, updating it and clearing it all happen
 * inside RunUntil steps, so they run on the game's thread. After two updates the bones' skinning
 * transforms are compared with values interpolated from the keys.
 */
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework;
using Xunit;

namespace Framework.Tests
{
	/// <summary>
	/// Every class in the "Game" collection shares the single GameHost fixture and runs one at a
	/// time.
	/// </summary>
	[Collection( "Game" )]
	public class AnimationTests
	{
		private readonly GameHost mHost;

		public AnimationTests( GameHost _host ) { mHost = _host; }

		private static Transform Pose( float _x, float _y )
		{
			return new Transform { mScale = 1, mOrientation = Quaternion.Identity, mTranslation = new Vector3( _x, _y, 0 ) };
		}

		[Fact]
		public void ClipPosesItsBonesBetweenTwoKeyFrames()
		{
			// Two bones keyed at 60 Hz: the root moves 0, 3, 9 along X, the child sits 1 above it.
			float sample = AnimationData.FrameTimeIncrement;
			// The clip lasts exactly two samples, ending on the last key.
			float duration = 2 * sample;
			float[] rootX = { 0, 3, 9 };
			Keyframe[] keyframes = new Keyframe[6];
			Transform[] poses = new Transform[6];
			for( int n = 0; n < 3; ++n )
			{
				// Keys are ordered by time and then by bone, two per time.
				keyframes[2 * n] = new Keyframe( n * sample, 0 );
				poses[2 * n] = Pose( rootX[n], 0 );
				keyframes[2 * n + 1] = new Keyframe( n * sample, 1 );
				poses[2 * n + 1] = Pose( 0, 1 );
			}
			// Segment n starts at key 2n, the first key of sample n.
			AnimationClip clip = new AnimationClip( ref duration, new ushort[] { 0, 2, 4 }, keyframes, poses );
			AnimationData animationData = new AnimationData( new[] { "Move" }, new[] { clip },
				new[] { Pose( 0, 0 ), Pose( 0, 1 ) }, new[] { Pose( 0, 0 ), Pose( 0, 0 ) }, new ushort[] { 0xFFFF, 0 } );

			AssetManager assetManager = Singleton<AssetManager>.GetInstance();
			AssetSession session = assetManager.GetNewSession();
			GraphicsScene scene = null;
			Animation animation = null;
			int frame = 0;
			// One scene update per frame, as the game runs it.
			mHost.RunUntil( () =>
			{
				if( scene == null )
				{
					// Scene capacities are small but cover one static model, one animation and one
					// light.
					GraphicsSceneParams sceneParams = new GraphicsSceneParams { mMaxStaticModels = 2, mMaxDynamicModels = 1, mMaxAnimations = 2,
						mMaxDirectionalLights = 1, mMaxRenderedModels = 4, mMaxRenderedAnimations = 2, mMaxCasterModels = 4 };
					SpacePartitionParams partition = new SpacePartitionParams { mBoundingBox = new BoundingBox( new Vector3( -100 ), new Vector3( 100 ) ) };
					scene = new GraphicsScene( mHost.GraphicsDevice, ref sceneParams, ref partition, mHost.mThreadCoworker );
					BELRAVELModel model = assetManager.Load<BELRAVELModel>( "Game.Content\\Models\\Box", session );
					Transform placement = Pose( 0, 0 );
					animation = scene.AddAnimation();
					animation.SetAnimationData( animationData );
					animation.PlayClip( "Move", false );
					Vector3 lightPosition = new Vector3( 1, 2, 3 );
					Vector3 lightColor = Vector3.One;
					scene.AddDirectionalLight( ref lightPosition, ref lightColor, ref lightColor );
					scene.AddStaticModel( model.mModel, model.mMeshPartNames, true, RenderOptions.Visible | RenderOptions.CastShadow,
						ref model.mBoundingSphere, ref placement ).SetAnimation( animation );
					Vector3 cameraPosition = new Vector3( 0, 0, 10 );
					Quaternion cameraOrientation = Quaternion.Identity;
					scene.mCamera = new FixedCamera( ref cameraPosition, ref cameraOrientation );
					scene.SetMaterials( new Dictionary<string, Material>() );
					scene.mRenderEnabled = true;
				}
				// Half a sample, then a whole one: halfway between the first two keys, then the last two.
				float deltaTime = ( frame == 0 ) ? sample / 2 : sample;
				scene.Update( ref deltaTime );
				// The step finishes after the second frame's update.
				return ++frame == 2;
			} );
			Assert.Equal( 6, animation.mSkinningTransforms[0].mTranslation.X, 3 );
			Assert.Equal( 6, animation.mSkinningTransforms[1].mTranslation.X, 3 );
			Assert.Equal( 1, animation.mSkinningTransforms[1].mTranslation.Y, 3 );
			// The scene is cleared on the game thread before the session's assets are freed.
			mHost.RunUntil( () => { scene.ClearAll(); return true; } );
			assetManager.FreeSession( session );
		}
	}
}
