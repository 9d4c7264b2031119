/*
 * Wraps another camera and passes its projection, orientation and far clip through unchanged,
 * while reporting the base position plus a decaying sinusoidal offset. Shake arms the oscillation,
 * and Update, called each frame, recomputes the stored position from the base camera's current
 * position. GetPosition returns only what Update last stored. Once the shake time runs out, the
 * position follows the base camera exactly.
 */
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
    /// <summary>
    /// Defines an SceneCamera that oscillates to the specified position but has a faked position update.
    /// </summary>
    public sealed class ShakeCamera : SceneCamera 
    {
        private readonly SceneCamera mBaseCamera;
        private Vector3 mPosition;
        private Vector3 mOffset;
        private float mTotalOscillationPhase;
        private float mTotalTime;
        private float mTimeLeft;

        public ShakeCamera(SceneCamera _baseCamera)
        {
            mBaseCamera = _baseCamera;
        }

        public void Shake( int _shakeCount, float _shakeTime, ref Vector3 _offset )
        {
            // Each shake is one full sine cycle, so the phase spans the shake count times two pi.
            mTotalOscillationPhase = _shakeCount * MathHelper.TwoPi;
            mTotalTime = _shakeTime;
            mTimeLeft = _shakeTime;
            mOffset = _offset;
        }

        public override void GetProjectionMatrix(out Matrix _matrix)
        {
            mBaseCamera.GetProjectionMatrix( out _matrix );
        }

        public override void GetPosition(out Vector3 _position)
        {
            _position = mPosition;
        }

        public override void GetOrientation(out Quaternion _orientation)
        {
            mBaseCamera.GetOrientation( out _orientation );
        }

        public override void GetFarClipZ(out float _farClipZ)
        {
            mBaseCamera.GetFarClipZ( out _farClipZ );
        }

        public void Update(ref float _deltaTime)
        {
            Vector3 cameraPosition;
            mBaseCamera.GetPosition( out cameraPosition );
            mTimeLeft -= _deltaTime;
            if ( mTimeLeft <= 0.0f )
                mPosition = cameraPosition;
            else
            {
                // The phase falls from its full total to zero as time runs down, so the sine also
                // ends at zero.
                float oscillationPhase = ((mTimeLeft / mTotalTime) * mTotalOscillationPhase);

                // The square root of the remaining time fraction shrinks the amplitude; with a
                // quarter of the time left, the sine is scaled by 0.5.
                float scale = (float) (System.Math.Sin( oscillationPhase ) * System.Math.Pow( oscillationPhase / mTotalOscillationPhase, 0.5f ));
                Vector3 positionOffset;
                Vector3.Multiply( ref mOffset, scale, out positionOffset );
                mPosition = cameraPosition + positionOffset;
            }
        }
    }
}
