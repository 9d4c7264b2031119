/*
 * A camera that chases a goal point, the follow target's translation plus mTargetOffset. Update
 * moves the camera toward that point axis by axis through Decelerate, scales the move by delta
 * time, then slerps its orientation toward a yaw and pitch aimed at the target. Both angles are
 * clamped to ±mMaxTurnAngle. SnapToTarget jumps straight to the goal point and sets the
 * orientation without easing. Update also records the squared distance to the goal point for
 * GetDistanceFromTargetSquared.
 */
using System;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Framework.Graphics
{
    public sealed class FollowXCamera : SceneCamera
    {
        private const float FarClipZ = 100.0f;

        /// <summary>
        /// A single static object shared by every instance, so mFollowTarget is not null before a
        /// real target is assigned.
        /// </summary>
        public static readonly TransformedObject mDefaultTarget = new TransformedObject(0);

        /// <summary>
        /// Starts at float.MaxValue, so the camera reads as far from its target until the first
        /// Update.
        /// </summary>
        private float mDistanceFromTargetSquared;

        public float mMaxMoveSpeed;
        public float mDecelerationRange;
        /// <summary>
        /// Limits both yaw and pitch. The default is π/4, about 0.785 rad. A value of 0 or less
        /// skips orientation updates entirely and leaves mOrientation as it was.
        /// </summary>
        public float mMaxTurnAngle;

        public TransformedObject mFollowTarget;
        public Vector3 mTargetOffset;

        public Vector3 mPosition;
        public Quaternion mOrientation;
        private Matrix mProjectionMatrix;

        public FollowXCamera()
        {
            mTargetOffset = Vector3.Zero;
            mDistanceFromTargetSquared = float.MaxValue;

            mMaxTurnAngle = (float) Math.PI * 0.25f;

            mFollowTarget = mDefaultTarget;
            mOrientation = Quaternion.Identity;

            mMaxMoveSpeed = 10.0f;
            mDecelerationRange = 30.0f;

            // make the projection
            float aspectRatio = (float) GraphicsDeviceManager.DefaultBackBufferWidth /
                                (float) GraphicsDeviceManager.DefaultBackBufferHeight;

            mProjectionMatrix =
                Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(50.0f), aspectRatio, 1.0f, FarClipZ);
        }

        /// <summary>
        /// Position becomes target plus offset at once, and orientation is assigned directly
        /// instead of slerped, so no easing follows.
        /// </summary>
        public void SnapToTarget()
        {
            Vector3 targetPosition = mFollowTarget.mInternalTransform.mTranslation;

            // calculate the camera direction matrix
            Vector3.Add(ref targetPosition, ref mTargetOffset, out mPosition);

            if (mMaxTurnAngle > 0.0f)
            {
                // x and z run from target to camera and y from camera to target. An offset of (0,
                // 5, 10) gives yaw atan2(0, 10) = 0 and pitch atan2(-5, 10) ≈ -0.46 rad, within
                // the default limit. Pitch divides by the z gap alone, not by the horizontal
                // distance.
                double zComp = mPosition.Z - targetPosition.Z;
                double xComp = mPosition.X - targetPosition.X;
                double yComp = targetPosition.Y - mPosition.Y;

                float turnAngle = (float) Math.Atan2(xComp, zComp);
                float pitchAngle = (float) Math.Atan2(yComp, zComp);

                // An offset of (20, 0, 10) gives yaw atan2(20, 10) ≈ 1.107 rad, which is clamped
                // to 0.785 under the default limit.
                if (Math.Abs(turnAngle) > mMaxTurnAngle)
                {
                    if (turnAngle < 0.0f)
                        turnAngle = -mMaxTurnAngle;
                    else
                        turnAngle = mMaxTurnAngle;
                }

                if (Math.Abs(pitchAngle) > mMaxTurnAngle)
                {
                    if (pitchAngle < 0.0f)
                        pitchAngle = -mMaxTurnAngle;
                    else
                        pitchAngle = mMaxTurnAngle;
                }

                Quaternion.CreateFromYawPitchRoll(turnAngle, pitchAngle, 0.0f, out mOrientation);
            }
        }

        /// <summary>
        /// The value written is the one recorded by the last Update, or float.MaxValue before any
        /// Update.
        /// </summary>
        public void GetDistanceFromTargetSquared(ref float _distanceFromTargetSquared)
        {
            _distanceFromTargetSquared = mDistanceFromTargetSquared;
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

        /// <summary>
        /// Both step sizes scale linearly with _deltaTime. A _deltaTime of 16 gives a move scale of
        /// 0.08 and a slerp fraction of 0.048.
        /// </summary>
        public unsafe void Update(ref float _deltaTime)
        {
            float orientationStep = _deltaTime * 0.003f;
            float step = _deltaTime * 0.001f * 5.0f /* 5 meters in a second */;

            Vector3 targetPosition = mFollowTarget.mInternalTransform.mTranslation;
            Vector3 toTargetPosition;

            // calculate the camera direction matrix
            Vector3.Add(ref targetPosition, ref mTargetOffset, out toTargetPosition);

            // calculate the direction to move in to reach the target position
            Vector3 direction;
            Vector3.Subtract(ref toTargetPosition, ref mPosition, out direction);
            // This is measured to the goal point, target plus offset, not to the target itself,
            // and it is taken before this call's move.
            mDistanceFromTargetSquared = direction.LengthSquared();

            Vector3 velocity = new Vector3();
            // Each axis goes through Decelerate separately with a pointer to its component, which
            // needs unsafe. Each result is written into the matching velocity component and then
            // scaled by step.
            BELRAVELUtil.Decelerate(&direction.X, ref mDecelerationRange, ref mMaxMoveSpeed, ref velocity.X);
            BELRAVELUtil.Decelerate(&direction.Y, ref mDecelerationRange, ref mMaxMoveSpeed, ref velocity.Y);
            BELRAVELUtil.Decelerate(&direction.Z, ref mDecelerationRange, ref mMaxMoveSpeed, ref velocity.Z);
            mPosition.X += velocity.X * step;
            mPosition.Y += velocity.Y * step;
            mPosition.Z += velocity.Z * step;


            // calculate the camera orientation to look at the target approaching by orientationStep percentage each call
            if (mMaxTurnAngle > 0.0f)
            {
                // The angles are taken from the position already moved this call, using the same
                // method and clamping as SnapToTarget.
                double zComp = mPosition.Z - targetPosition.Z;
                double xComp = mPosition.X - targetPosition.X;
                double yComp = targetPosition.Y - mPosition.Y;

                float turnAngle = (float) Math.Atan2(xComp, zComp);
                float pitchAngle = (float) Math.Atan2(yComp, zComp);

                if (Math.Abs(turnAngle) > mMaxTurnAngle)
                {
                    if (turnAngle < 0.0f)
                        turnAngle = -mMaxTurnAngle;
                    else
                        turnAngle = mMaxTurnAngle;
                }

                if (Math.Abs(pitchAngle) > mMaxTurnAngle)
                {
                    if (pitchAngle < 0.0f)
                        pitchAngle = -mMaxTurnAngle;
                    else
                        pitchAngle = mMaxTurnAngle;
                }

                Quaternion newOrientation;
                Quaternion.CreateFromYawPitchRoll(turnAngle, pitchAngle, 0.0f, out newOrientation);
                // Each call covers only orientationStep of the way to the new orientation, so the
                // camera turns gradually toward the target.
                Quaternion.Slerp(ref mOrientation, ref newOrientation, orientationStep, out mOrientation);
            }
        }
    }
}
