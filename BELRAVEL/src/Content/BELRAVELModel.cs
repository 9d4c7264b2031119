/*
 * Bundles a loaded Model with mesh part names, a bounding sphere, a 2D collision polygon and a
 * skinning flag, filled in one step by the matching content reader.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Content
{
	public sealed class BELRAVELModel
	{
        public const int MaxMeshPartsSupported = 3;
		public readonly Model mModel;
		public readonly string[] mMeshPartNames;
		/// <summary>
		/// Unlike its neighbours, this field is not readonly, so the sphere can be replaced after
		/// load.
		/// </summary>
		public BoundingSphere mBoundingSphere;
        public readonly Vector2[] mCollisionPolygon;
        public readonly bool mSkinned;

        public BELRAVELModel(Model _model, string[] _meshPartNames, BoundingSphere _boundingSphere, Vector2[] _collisionPolygon, bool _skinned)
        {
			mModel = _model;
			mMeshPartNames = _meshPartNames;
			mBoundingSphere = _boundingSphere;
            mCollisionPolygon = _collisionPolygon;
            mSkinned = _skinned;
        }
    }
}
