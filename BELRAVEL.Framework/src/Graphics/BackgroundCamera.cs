/*
 * A camera fixed at the origin that copies only its orientation from a target camera, so the view
 * rotates with that camera but never moves. The projection uses a 50 degree field of view, near 1
 * and far 100.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Framework.Graphics
{
    public sealed class BackgroundCamera : SceneCamera
    {
        private const float FarClipZ = 100.0f;

        private Matrix mProjectionMatrix;

        private SceneCamera mTargetCamera;

        /// <summary>
        /// The aspect ratio is computed once from GraphicsDeviceManager's default back buffer
        /// constants, not from the configured buffer size.
        /// </summary>
        public BackgroundCamera(SceneCamera _targetCamera)
        {
            mTargetCamera = _targetCamera;

            float aspectRatio = (float) GraphicsDeviceManager.DefaultBackBufferWidth /
                                (float) GraphicsDeviceManager.DefaultBackBufferHeight;
            mProjectionMatrix =
                Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(50.0f), aspectRatio, 1.0f, FarClipZ);
        }

        /// <summary>
        /// A zero position gives GetViewMatrix no translation, so only the target's rotation shows.
        /// </summary>
        public override void GetPosition(out Vector3 _position)
        {
            _position = Vector3.Zero;
        }

        public override void GetOrientation(out Quaternion _orientation)
        {
            mTargetCamera.GetOrientation(out _orientation);
        }

        public override void GetProjectionMatrix(out Matrix _matrix)
        {
            _matrix = mProjectionMatrix;
        }

        public override void GetFarClipZ(out float _farClipZ)
        {
            _farClipZ = FarClipZ;
        }
    }
}
