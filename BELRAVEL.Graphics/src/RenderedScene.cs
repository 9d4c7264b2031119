/*
 * Collects what one frame draws: camera data and size-limited piles of directional lights, models,
 * shadow caster models and skinning transform arrays, each sized by a constructor argument. Every
 * skinning array holds 20 matrices, and one static identity set of the same length is built once.
 */
using System;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Graphics
{
	public sealed class RenderedScene
	{
		/// <summary>
		/// Length of every skinning array, both the pooled ones and the identity set.
		/// </summary>
		private const Int32 SkinningTransformCount = 20;

		public CameraRenderData mCameraData;

		public readonly PreAllocatedPile<RenderedDirectionalLight> mDirectionalLights;
		public readonly PreAllocatedPile<Matrix[]> mSkinningTransforms;
		public readonly PreAllocatedPile<RenderedModel> mModels;
		public readonly PreAllocatedPile<CasterModel> mCasterModels;
		public Int32 mCasterModelNextViewportIndex;

		/// <summary>
		/// Static, so all scenes share this one array, and writing into it changes it for every
		/// user.
		/// </summary>
		public static readonly Matrix[] IdentitySkinningTransforms = CreateIdentitySkinningTransforms();

		public RenderedScene(Int32 _maxRenderedModels, Int32 _maxCasterModels, Int32 _maxAnimations, Int32 _maxDirectionalLights)
		{
			mDirectionalLights = PreAllocatedPileNoParameters<RenderedDirectionalLight>.Create( _maxDirectionalLights );
			mModels = PreAllocatedPileNoParameters<RenderedModel>.Create( _maxRenderedModels );
			mCasterModels = PreAllocatedPileNoParameters<CasterModel>.Create( _maxCasterModels );
			// The factory makes each pooled entry a new array of SkinningTransformCount matrices.
			mSkinningTransforms = new PreAllocatedPile<Matrix[]>( CreateSkinningTransforms, _maxAnimations );
		}

		private static Matrix[] CreateSkinningTransforms()
		{
			return new Matrix[SkinningTransformCount];
		}

		private static unsafe Matrix[] CreateIdentitySkinningTransforms()
		{
			Matrix[] identityTransforms = new Matrix[SkinningTransformCount];

			// Pins the array and writes each element through a pointer, giving 20 identity
			// matrices.
			fixed ( Matrix* transforms = identityTransforms )
			{
				for ( Int32 index = 0; index < SkinningTransformCount; index++ )
				{
					transforms[index] = Matrix.Identity;
				}
			}

			return identityTransforms;
		}
	}
}
