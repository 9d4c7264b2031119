/*
 * Holds per-frame render data for one model: its world-derived matrices, light projections for two
 * shadow cascades, optional skinning transforms and one material binding pile per mesh part.
 */
using System;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Graphics
{
	public class RenderedModel
	{
		/// <summary>
		/// Capacity given to each mesh part's binding pile by CreateMaterialBindingPile.
		/// </summary>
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
			// One pooled binding pile for each mesh part a model may have, each with room for three
			// bindings.
			mMeshPartsMaterialBindings = new PreAllocatedPile<MaterialBindingPile>( CreateMaterialBindingPile, BELRAVEL.Content.BELRAVELModel.MaxMeshPartsSupported );
		}

		/// <summary>
		/// Factory the pile calls to create each entry, each one sized to MaxBindingsPerMeshPart.
		/// </summary>
		private MaterialBindingPile CreateMaterialBindingPile()
		{
			return new MaterialBindingPile( MaxBindingsPerMeshPart );
		}
	}
}
