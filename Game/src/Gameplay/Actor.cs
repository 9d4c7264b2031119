/*
 * Base for game objects that carry a scene model, animation, physics and collision parts together
 * with a target facing. FaceLeft and FaceRight store a target yaw and turn speed in
 * OrientationLerp, and IsNotTurning compares that target with the physics object's current
 * orientation. Play3DCue places sounds at the actor on the Main world layer.
 */
using System;

using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Gameplay
{
    /// <summary>
    /// Target orientation plus the per-step blend amount; the two static targets are yaws of minus
    /// and plus a quarter turn.
    /// </summary>
    struct OrientationLerp
    {

        public static readonly Quaternion mLeftTarget = Quaternion.CreateFromYawPitchRoll(-MathHelper.PiOver2, 0f, 0f);
        public static readonly Quaternion mRightTarget = Quaternion.CreateFromYawPitchRoll(MathHelper.PiOver2, 0f, 0f);

        public Quaternion mTarget;

        public float mLerpAmount;

    }

    abstract class Actor : ContainedObject
    {

        public SceneModel mSceneModel;
        public Animation mAnimation;
        public DynamicObject mDynamicObject;
        public Collidable mCollidable;
        public CollidableAttachment mCollidableAttachment;

        public OrientationLerp mOrientationLerpData;

        public readonly GameplayContext mGameplayContext;

        protected Actor(
            GameplayContext _gameplayContext,
            ushort _containerIndex)
            : base(_containerIndex)
        {
            mGameplayContext = _gameplayContext;
        }

        public bool IsFacingLeft()
        {
            // Compares the target, not the current orientation, so this is true as soon as
            // FaceLeft is called, before any turn has happened.
            return (mOrientationLerpData.mTarget == OrientationLerp.mLeftTarget);
        }

        public void FaceLeft(
            float _turnSpeed)
        {
            mOrientationLerpData.mLerpAmount = _turnSpeed;
            mOrientationLerpData.mTarget = OrientationLerp.mLeftTarget;
        }

        public void FaceRight(
            float _turnSpeed)
        {
            mOrientationLerpData.mLerpAmount = _turnSpeed;
            mOrientationLerpData.mTarget = OrientationLerp.mRightTarget;
        }

        public bool IsNotTurning()
        {
            float minAngle = 0.3f;
            float maxAngle = 6f;

            Quaternion invertedInternalOrientation;
            Quaternion.Inverse(ref mDynamicObject.mInternalTransform.mOrientation, out invertedInternalOrientation);
            
            Quaternion quatBetweenTargetAndInternal;
            Quaternion.Multiply(ref invertedInternalOrientation, ref mOrientationLerpData.mTarget, out quatBetweenTargetAndInternal);

            // Rotation angle of the difference quaternion. For unit quaternions it lies between 0
            // and 2π, and values near 2π describe the same facing as values near 0.
            float angle = 2f * (float)Math.Acos(quatBetweenTargetAndInternal.W);

            int isLessThanMinAngle = BELRAVELUtil.IsLessThan(ref angle, ref minAngle);
            int isMoreThanMaxAngle = BELRAVELUtil.IsMoreThan(ref angle, ref maxAngle);

            // The actor counts as not turning when the angle is below 0.3 or above 6 radians: 0.1
            // and 6.2 both count as settled, while 3.0 does not.
            return (isLessThanMinAngle | isMoreThanMaxAngle) == 1;

        }

        public Cue Play3DCue(
            string _cueName)
        {

            // Actors without a physics object play the cue at their scene model's transform, which
            // must then be a StaticModel.
            if (mDynamicObject == null)
            {
                return (mGameplayContext.Play3DCue(_cueName, "Main", ref (mSceneModel as StaticModel).mTransform));
            }
            else
            {
                return (mGameplayContext.Play3DCue(_cueName, "Main", ref mDynamicObject.mDisplayTransform));
            }
        }

    }

}
