/*
 * Holds the data for drawing one model into a shadow map: the model, its world-light projection
 * matrix and optional skinning transforms.
 */
using System;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Graphics
{
	public class CasterModel
	{
		public Model mModel;
		public Matrix mWorldLightProjectionMatrix;
		public Matrix[] mSkinningTransforms;
		public Boolean mSkinned;

		public CasterModel()
		{
			mSkinningTransforms = null;
		}
	}
}
