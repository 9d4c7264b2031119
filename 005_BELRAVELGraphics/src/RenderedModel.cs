using System;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Graphics
{
	/// <summary>
	/// Pooled per-frame entry for a model to draw, with up to three material bindings per mesh
	/// part.
	/// </summary>
	public class RenderedModel
	{
		public const Int32 MaxBindingsPerMeshPart = 3;

		public Model mModel;
		public readonly PreAllocatedPile<MaterialBindingPile> mMeshPartsMaterialBindings;
		public Matrix mWorldMatrix;
		public Matrix mWorldInverseTransposeMatrix;
		public Matrix mWorldViewMatrix;
		public Matrix mWorldViewProjectionMatrix;
		public Matrix mWorldLightProjectionCascadeOneMatrix;
		public Matrix mWorldLightProjectionCascadeTwoMatrix;
		public Matrix[] mSkinningTransforms;
		public Boolean mSkinned;

		public RenderedModel()
		{
			mModel = null;
			mSkinningTransforms = null;
			// Each pooled binding pile is created with room for three bindings.
			mMeshPartsMaterialBindings = new PreAllocatedPile<MaterialBindingPile>( CreateMaterialBindingPile, MaxBindingsPerMeshPart );
		}

		private MaterialBindingPile CreateMaterialBindingPile()
		{
			return new MaterialBindingPile( MaxBindingsPerMeshPart );
		}
	}
}
