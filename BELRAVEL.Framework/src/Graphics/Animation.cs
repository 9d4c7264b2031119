/*
 * Keeps playback state for a skinned animation: a main clip state, plus a secondary one that
 * receives the previous clip when PlayClip switches clips and starts a blend. mAnimationData
 * starts null, so SetAnimationData must come before any clip lookup or PlayClip call. The keyframe
 * map and the skinning transform array come from the caller, and this class only resets the
 * transforms to identity.
 */
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
    public sealed class Animation : ContainedObject
    {
        internal BELRAVEL.Content.AnimationData mAnimationData;
        public readonly ClipState mMainClipState;

        // these are only used when blending
        public readonly ClipState mSecondaryClipState;

        /// <summary>
        /// Total blend length and the time remaining in it. PlayClip sets both to the same value,
        /// and ClearClips zeroes them.
        /// </summary>
        internal float mBlendTime;
        internal float mBlendTimeLeft;

        // the animation will reference this pool to get a keyframe mapping
        internal readonly KeyframeMapData mKeyframeMapData;

        // flag to determine whether the animation is playing
        internal float mPlaying;

        // output of animation, this pool will be shared by the skeleton
        public readonly Transform[] mSkinningTransforms;

        /// <summary>
        /// The skinning array is kept by reference, not copied, and must hold at least
        /// MaxBonesSupported entries, because SetSkinningToIdentity writes that many.
        /// </summary>
        internal Animation(ushort _containerIndex, KeyframeMapData _keyframeMapData,
            Transform[] _skinningTransforms)
            : base(_containerIndex)
        {
            mKeyframeMapData = _keyframeMapData;
            mSkinningTransforms = _skinningTransforms;

            mMainClipState = new ClipState();
            mSecondaryClipState = new ClipState();
        }

        public bool HasClip()
        {
            return mMainClipState.mClip != null;
        }

        public int GetClipIndex(string _clipName)
        {
            return mAnimationData.GetClipIndex(_clipName);
        }

        /// <summary>
        /// Compares clip references against the main state only, so a clip fading out in the
        /// secondary state does not count as playing.
        /// </summary>
        public bool IsClipPlaying(int _clipIndex)
        {
            return mAnimationData.mClips[_clipIndex] == mMainClipState.mClip;
        }

        public bool IsClipPlaying(string _clipName)
        {
            int clipIndex = mAnimationData.GetClipIndex(_clipName);
            return mAnimationData.mClips[clipIndex] == mMainClipState.mClip;
        }

        /// <summary>
        /// Takes the parameter's address for the BELRAVELUtil helpers, which is why the method is
        /// unsafe. The result is stored in float form in mPlaying.
        /// </summary>
        public unsafe void SetPlayState(bool _playing)
        {
            BELRAVELUtil.IntBoolToFloat(BELRAVELUtil.BoolToInt(&_playing), ref mPlaying);
        }

        public void SetAnimationData(BELRAVEL.Content.AnimationData _animationData)
        {
            // update to use this set of data
            mAnimationData = _animationData;
            // Clearing drops clip references that belong to the previous data set and resets the
            // skinning transforms.
            ClearClips();
        }

        public void ClearClips()
        {
            // clear out the clips
            mMainClipState.mClip = null;
            mMainClipState.mDeltaTime = 0.0f;
            mSecondaryClipState.mClip = null;
            mSecondaryClipState.mDeltaTime = 0.0f;
            mBlendTime = 0.0f;
            mBlendTimeLeft = 0.0f;

            SetSkinningToIdentity();
        }

        public void PlayClip(string _clipName, bool _loop, float _percentDelta = 0.0f, float _blendTime = 0.0f)
        {
            PlayClip(mAnimationData.GetClipIndex(_clipName), _loop, _percentDelta, _blendTime);
        }

        /// <summary>
        /// Requesting the clip already in the main state returns at once, so the loop, start and
        /// blend arguments are ignored and playback does not restart. With no current clip, no
        /// blend is set up and the blend timers are left as they were, which is zero after
        /// ClearClips.
        /// </summary>
        public unsafe void PlayClip(int _clipIndex, bool _loop, float _percentDelta, float _blendTime = 0.0f)
        {
            BELRAVEL.Content.AnimationClip requestedClip = mAnimationData.mClips[_clipIndex];
            ClipState activeClipState = mMainClipState;
            if (requestedClip == activeClipState.mClip)
                return;
            // set up blend if changing clips from a previous animation
            if (activeClipState.mClip != null)
            {
                ClipState inactiveClipState = mSecondaryClipState;
                // move active to secondary
                inactiveClipState.mClip = activeClipState.mClip;
                inactiveClipState.mDeltaTime = activeClipState.mDeltaTime;
                inactiveClipState.mLoopEnabled = activeClipState.mLoopEnabled;
                inactiveClipState.mPlaySpeed = activeClipState.mPlaySpeed;

                mBlendTime = _blendTime;
                mBlendTimeLeft = _blendTime;
            }

            activeClipState.mClip = requestedClip;
            // The start point is a fraction of the clip length: a 2.0 duration with _percentDelta
            // 0.25 starts at 0.5.
            activeClipState.mDeltaTime = requestedClip.mDuration * _percentDelta;
            activeClipState.mLoopEnabled = (ushort) BELRAVELUtil.BoolToInt(&_loop);
            // Every newly started clip gets speed 1, whatever the previous clip's speed was.
            activeClipState.mPlaySpeed = 1.0f;
        }

        private void SetSkinningToIdentity()
        {
            // set animation to identity
            unsafe
            {
                // fixed pins the managed array so the pointer stays valid while the loop writes
                // through it.
                fixed (Transform* targetPointer = mSkinningTransforms)
                {
                    for (int i = 0; i < BELRAVEL.Content.AnimationData.MaxBonesSupported; i++)
                    {
                        Transform* transform = &targetPointer[i];
                        transform->mTranslation = Vector3.Zero;
                        transform->mOrientation = Quaternion.Identity;
                        transform->mScale = 1.0f;
                    }
                }
            }
        }
    }
}
