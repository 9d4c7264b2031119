/*
 * Represents a transform made of one uniform scale, a rotation and a translation. It converts to
 * an XNA matrix and composes with a parent transform. Combine and Apply use the same order: scale,
 * then rotate, then translate. The fields carry XmlSerializer element names.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using BELRAVEL.Content;

namespace BELRAVEL
{
	public struct Transform
	{
        public Transform(ref float _scale, ref Quaternion _orientation, ref Vector3 _translation)
        {
            mScale = _scale;
            mOrientation = _orientation;
            mTranslation = _translation;
        }

        /// <summary>
        /// XNA uses row vectors, so translation goes in the fourth row. CreateFromQuaternion
        /// already leaves the remaining fourth-row and fourth-column entries at identity.
        /// </summary>
        public void ToMatrixNoScale(ref Matrix _transform)
        {
            Matrix.CreateFromQuaternion(ref mOrientation, out _transform);
            _transform.M41 = mTranslation.X;
			_transform.M42 = mTranslation.Y;
			_transform.M43 = mTranslation.Z;
		}
        
        public void ToMatrix(ref Matrix _transform)
        {
            Matrix.CreateFromQuaternion(ref mOrientation, out _transform);
			// Scaling each basis row by the uniform scale gives the same matrix as scaling before
			// rotating.
			_transform.M11 *= mScale;
			_transform.M12 *= mScale;
			_transform.M13 *= mScale;
			_transform.M21 *= mScale;
			_transform.M22 *= mScale;
			_transform.M23 *= mScale;
			_transform.M31 *= mScale;
			_transform.M32 *= mScale;
			_transform.M33 *= mScale;
            _transform.M41 = mTranslation.X;
			_transform.M42 = mTranslation.Y;
			_transform.M43 = mTranslation.Z;
		}

		public static void GetIdentity(ref Transform _transform)
		{
			_transform.mScale = 1.0f;
			_transform.mTranslation = Vector3.Zero;
			_transform.mOrientation = Quaternion.Identity;
		}
		
		public static void Combine(ref Transform _local, ref Transform _parent, ref Transform _out)
		{
			// Results build in a temporary and are copied out last, so _out may be the same
			// variable as _local or _parent.
			Transform transform = new Transform();
			Vector3 localPositionScaled;
			// For example, a parent with scale 2 at (10,0,0) and no rotation, combined with a
			// local scale of 3 at (1,0,0), gives scale 6 at (12,0,0).
			localPositionScaled.X = _local.mTranslation.X * _parent.mScale;
			localPositionScaled.Y = _local.mTranslation.Y * _parent.mScale;
			localPositionScaled.Z = _local.mTranslation.Z * _parent.mScale;
			transform.mScale = _parent.mScale * _local.mScale;
			Vector3.Transform(ref localPositionScaled, ref _parent.mOrientation, out localPositionScaled);
			// Concatenate applies the local rotation first, then the parent's.
			Quaternion.Concatenate(ref _local.mOrientation, ref _parent.mOrientation, out transform.mOrientation);
			transform.mTranslation.X = _parent.mTranslation.X + localPositionScaled.X;
			transform.mTranslation.Y = _parent.mTranslation.Y + localPositionScaled.Y;
			transform.mTranslation.Z = _parent.mTranslation.Z + localPositionScaled.Z;
			_out = transform;
		}
        
        public static void Apply(ref BoundingSphere _boundingSphere, ref Transform _transform, ref BoundingSphere _result)
        {
            Vector3 boundCenterScaled;
            boundCenterScaled.X = _boundingSphere.Center.X * _transform.mScale;
            boundCenterScaled.Y = _boundingSphere.Center.Y * _transform.mScale;
            boundCenterScaled.Z = _boundingSphere.Center.Z * _transform.mScale;
            // A uniform scale keeps a sphere a sphere, so the radius scales directly and rotation
            // leaves it unchanged.
            float boundRadiusScaled = _boundingSphere.Radius * _transform.mScale;
            Vector3.Transform(ref boundCenterScaled, ref _transform.mOrientation, out boundCenterScaled);
            // The center and radius are already held in locals, so _result may alias
            // _boundingSphere.
            _result = new BoundingSphere();
            _result.Radius = boundRadiusScaled;
            _result.Center.X = _transform.mTranslation.X + boundCenterScaled.X;
            _result.Center.Y = _transform.mTranslation.Y + boundCenterScaled.Y;
            _result.Center.Z = _transform.mTranslation.Z + boundCenterScaled.Z;
        }

		[XmlElement("Scale")]
		public float mScale;

		[XmlElement("Orientation")]
		public Quaternion mOrientation;

		[XmlElement("Translation")]
		public Vector3 mTranslation;
	}
}
