/*
 * Base class for the cameras: subclasses supply position, orientation, projection and far clip
 * distance, and GetViewMatrix builds the view transform from the position and orientation.
 */
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
    public abstract class SceneCamera
    {
        /// <summary>
        /// A rotation matrix is orthonormal, so its transpose is its inverse. Multiplying
        /// translation first and then rotation, in XNA's row-vector order, moves the camera
        /// position to the origin and then undoes the camera's rotation.
        /// </summary>
        public void GetViewMatrix(out Matrix _matrix)
        {
            Quaternion orientation;
            GetOrientation(out orientation);
            Vector3 position;
            GetPosition(out position);

            Matrix orientationMatrix;
            Matrix.CreateFromQuaternion(ref orientation, out orientationMatrix);

            // flip rotation matrix
            Matrix.Transpose(ref orientationMatrix, out orientationMatrix);

            Matrix translationMatrix;
            Vector3 translation = new Vector3(-position.X, -position.Y, -position.Z);
            Matrix.CreateTranslation(ref translation, out translationMatrix);

            Matrix.Multiply(ref translationMatrix, ref orientationMatrix, out _matrix);
        }

        public abstract void GetProjectionMatrix(out Matrix _matrix);

        public abstract void GetPosition(out Vector3 _position);

        public abstract void GetOrientation(out Quaternion _orientation);

        public abstract void GetFarClipZ(out float _farClipZ);
    }
}
