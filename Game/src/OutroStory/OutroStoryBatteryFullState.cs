/*
 * First shot of the outro: moves the shared default camera target and the outro camera to a fixed
 * framing, and starts the six jar trinkets' float clip. Update measures the camera's squared
 * distance to its target. Once that distance is under 1, Update adds up frame time, and after more
 * than 3000 ms it hands over to OutroStoryGamingState.
 */
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Game.OutroStory
{
    internal sealed class OutroStoryBatteryFullState : GameState<OutroStoryState>
    {
        private const float DelayTime = 3000f;

        private float mDelayDeltaTime;

        public OutroStoryBatteryFullState(OutroStoryState _parent)
            : base(_parent)
        {
            // FollowXCamera.mDefaultTarget is static, so this placement persists until another
            // state moves it, as OutroStoryGamingState does.
            TransformedObject dummyTarget = FollowXCamera.mDefaultTarget;
            dummyTarget.mInternalTransform.mTranslation = new Vector3(-45.5f, -5.3f, 2.1f);

            FollowXCamera camera = _parent.mFollowXCamera;
            camera.mPosition = new Vector3(-45.5f, -10f, 12.1f);
            camera.mOrientation = new Quaternion(-0.068f, 0.001f, 0f, 0.998f);
            camera.mMaxTurnAngle = -1f;
            camera.mMaxMoveSpeed = 0.3f;
            camera.mDecelerationRange = 1f;
            camera.mFollowTarget = dummyTarget;
            camera.mTargetOffset = new Vector3(0f, 1f, 10f);

            var staticModels = _parent.mWorld.mWorldStaticModels;
            staticModels["JarTrinket_1"].mAnimation.PlayClip("SmallFloat", true, 0f);
            staticModels["JarTrinket_2"].mAnimation.PlayClip("SmallFloat", true, 0.25f);
            staticModels["JarTrinket_3"].mAnimation.PlayClip("SmallFloat", true, 0.5f);
            staticModels["JarTrinket_4"].mAnimation.PlayClip("SmallFloat", true, 0f);
            staticModels["JarTrinket_5"].mAnimation.PlayClip("SmallFloat", true, 0.25f);
            staticModels["JarTrinket_6"].mAnimation.PlayClip("SmallFloat", true, 0.75f);
        }

        public override GameState<OutroStoryState> Update(ref float _deltaTime)
        {
            const float maxDistanceSquared = 1f * 1f;
            float distanceSquared = 0f;
            mParent.mFollowXCamera.GetDistanceFromTargetSquared(ref distanceSquared);

            // Time builds up only while the camera is in range; leaving the range pauses the count
            // without resetting it. At 16 ms frames, the handover comes on the 188th in-range
            // frame, since 188 × 16 = 3008 > 3000.
            if (distanceSquared < maxDistanceSquared)
            {
                mDelayDeltaTime += _deltaTime;

                if (mDelayDeltaTime > DelayTime)
                {
                    return new OutroStoryGamingState(mParent);
                }
            }

            return this;
        }
    }
}
