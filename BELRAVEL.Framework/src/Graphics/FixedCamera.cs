/*
 * A camera whose position and orientation are set at construction and can be changed afterward
 * through its public fields. Its projection is fixed when the camera is built.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Framework.Graphics
{
    public sealed class FixedCamera : SceneCamera
    {
        private const float FarClipZ = 100.0f;

        public Vector3 mPosition;
        public Quaternion mOrientation;
        private Matrix mProjectionMatrix;

        /// <summary>
        /// The ref parameters are struct values copied into the fields, so later changes to the
        /// caller's variables do not move the camera.
        /// </summary>
        public FixedCamera(ref Vector3 _position, ref Quaternion _orientation)
        {
            float aspectRatio = (float) GraphicsDeviceManager.DefaultBackBufferWidth /
                                (float) GraphicsDeviceManager.DefaultBackBufferHeight;

            // This is the same projection as the other cameras: a 50 degree field of view, near
            // plane 1 and far plane FarClipZ, with the aspect ratio from the default back buffer
            // constants.
            Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(50.0f), aspectRatio, 1.0f, FarClipZ,
                out mProjectionMatrix);

            mOrientation = _orientation;
            mPosition = _position;
        }

        public override void GetProjectionMatrix(out Matrix _matrix)
        {
            _matrix = mProjectionMatrix;
        }

        public override void GetPosition(out Vector3 _position)
        {
            _position = mPosition;
        }

        public override void GetOrientation(out Quaternion _orientation)
        {
            _orientation = mOrientation;
        }

        public override void GetFarClipZ(out float _farClipZ)
        {
            _farClipZ = FarClipZ;
        }
    }
}
