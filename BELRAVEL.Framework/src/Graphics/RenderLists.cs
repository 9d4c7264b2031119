/*
 * Holds one Pile of static and one of dynamic scene models, constructed with the maximum counts
 * read from the scene parameters passed by reference.
 */
using BELRAVEL.Common;
using BELRAVEL.Graphics.OctTree;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
	internal sealed class RenderLists
	{
		public readonly Pile<StaticModel> mStaticModels;
		public readonly Pile<DynamicModel> mDynamicModels;

		public RenderLists( ref GraphicsSceneParams _sceneParams )
		{
			mStaticModels = new Pile<StaticModel>( _sceneParams.mMaxStaticModels );
			mDynamicModels = new Pile<DynamicModel>( _sceneParams.mMaxDynamicModels );
		}
	}
}
