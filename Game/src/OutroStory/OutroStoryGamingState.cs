/*
 * Final outro shot: starts the music cue, frames the television with the camera, and cycles the
 * television's screen and light colour through red, green and magenta every 700 ms. A Confirm
 * press ends the outro.
 */
using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using Microsoft.Xna.Framework;

namespace Game.OutroStory
{
    internal sealed class OutroStoryGamingState : GameState<OutroStoryState>
    {
        private const float SwitchColorTime = 700f;

        private float mSwitchColorDeltaTime;
        private byte mTelevisionColorIndex;
        private readonly Vector4[] mTelevisionLightInputs;
        private readonly Vector4[] mTelevisionScreenInputs;

        public OutroStoryGamingState(OutroStoryState _parent)
            : base(_parent)
        {
            // The cue is stored on the parent so that OutroStoryState.Dispose can stop it when the
            // outro ends.
            _parent.mMusicCue = _parent.mParent.mSoundManager.mMusicBank.GetCue("GameBeat");
            _parent.mMusicCue.Play();

            TransformedObject dummyTarget = FollowXCamera.mDefaultTarget;
            dummyTarget.mInternalTransform.mTranslation = new Vector3(-79f, -15.7f, 3.6f);

            FollowXCamera camera = _parent.mFollowXCamera;
            camera.mPosition = new Vector3(-79f, 15f, 24.91f);
            camera.mOrientation = Quaternion.Identity;
            camera.mMaxTurnAngle = 0f;
            camera.mMaxMoveSpeed = 0.5f;
            camera.mDecelerationRange = 4f;
            camera.mFollowTarget = dummyTarget;
            camera.mTargetOffset = new Vector3(0f, 15f, 30f);

            var staticModels = _parent.mWorld.mWorldStaticModels;
            // Element 0 of each returned array is used as the colour input; Update overwrites its
            // RGB and keeps its W.
            mTelevisionScreenInputs = staticModels["Television"].mStaticModel.GetMaterialBindingInputs(@"Equip2", @"BasicColoredOpaque");
            mTelevisionLightInputs = staticModels["PointLightTelevision"].mStaticModel.GetMaterialBindingInputs(@"Sphere", @"PointLight");
        }

        public override GameState<OutroStoryState> Update(ref float _deltaTime)
        {
            // The accumulator keeps the remainder after each switch, so timing does not drift. For
            // example, 690 ms plus a 16 ms frame gives 706, which switches the colour and carries
            // 6 ms. At most one switch happens per frame, even for a very long frame.
            float switchColorDeltaTime = mSwitchColorDeltaTime + _deltaTime;
            if (switchColorDeltaTime > SwitchColorTime)
            {
                switchColorDeltaTime -= SwitchColorTime;

                // The index wraps 0→1→2→0. Nothing is written before the first switch, so the
                // first colour applied is index 1 (green).
                ++mTelevisionColorIndex;
                if (mTelevisionColorIndex == 3)
                {
                    mTelevisionColorIndex = 0;
                }

                Vector3 newColor = mTelevisionColors[mTelevisionColorIndex];
                mTelevisionScreenInputs[0] = new Vector4(newColor.X, newColor.Y, newColor.Z, mTelevisionScreenInputs[0].W);
                mTelevisionLightInputs[0] = new Vector4(newColor.X, newColor.Y, newColor.Z, mTelevisionLightInputs[0].W);
            }
            mSwitchColorDeltaTime = switchColorDeltaTime;

            // A Confirm press on any of the four pads ends the outro, read as the press-start screen does.
            for (byte i = 0; i < InputManager.MaxPlayers; i++)
                if (Singleton<InputManager>.GetInstance().IsAnyInBuffer(GameInputs.Global_Confirm, i))
                    return new OutroStoryExitState();

            return this;
        }

        /// <summary>
        /// Indexed by mTelevisionColorIndex; its length of 3 matches the wrap in Update.
        /// </summary>
        private static Vector3[] mTelevisionColors = new Vector3[]
        {
            new Vector3(1f, 0f, 0f),
            new Vector3(0f, 1f, 0f),
            new Vector3(1f, 0f, 1f)
        };
    }
}
