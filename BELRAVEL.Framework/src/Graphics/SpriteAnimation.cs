using BELRAVEL.Common;
using BELRAVEL.Content;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
    /// <summary>
    /// Defines an implementation of an object that plays sprite animations.
    /// </summary>
    public sealed class SpriteAnimation : ContainedObject
    {
        /// <summary>
        /// The currently calculated size which is a combination of the sprite sheet sample frame size and the offset of the frame.
        /// </summary>
        public Vector4 mCurrentSizeAndOffset;

        /// <summary>
        /// The currently calculated color multiplier of the frame intepolated between the specified frames.
        /// </summary>
        public Vector4 mCurrentColor;

        /// <summary>
        /// The currently calculated roll ...
        /// </summary>
        public float mCurrentRoll;

        /// <summary>
        /// The currently calculated scale ...
        /// </summary>
        public float mCurrentScale;

        /// <summary>
        /// Time into the current clip in milliseconds, kept between updates and held within the clip
        /// duration by the update step.
        /// </summary>
        private float mDeltaTime;
        private ushort mLoopEnabled;
        private SpriteAnimationClip mClip;

        private SpriteAnimationData mAnimationData;

        public SpriteAnimation()
            : this( 0 )
        {
        }

        public SpriteAnimation(ushort _containerIndex)
            : base(_containerIndex)
        {
            mClip = null;
            mAnimationData = null;
        }

        /// <summary>
        /// Indicates whether the animation is looped or not.
        /// </summary>
        /// <returns>True if the animation is looping, false otherwise.</returns>
        public bool IsLoopEnabled()
        {
            // The flag only ever holds 0 or 1, as set from a bool when a clip is played.
            return mLoopEnabled == 1;
        }

        public void ClearClip()
        {
            mClip = null;
        }

        /// <summary>
        /// Gets the current clip state as a ratio of 1.0 being the duration of the clip.
        /// </summary>
        /// <param name="_clipPercent">The calculated clip state percentage.</param>
        public void GetClipState(ref float _clipPercent)
        {
            // Needs a clip to be playing; calling this after the clip is cleared throws.
            _clipPercent = this.mDeltaTime / this.mClip.mDuration;
        }

        public void SetAnimationData(SpriteAnimationData _animationData)
        {
            mAnimationData = _animationData;
        }

        /// <summary>
        /// Plays an animation clip with the specified name.
        /// </summary>
        /// <param name="_clipName">The name of the clip you want to play.</param>
        /// <param name="_loop">Whether the clip will loop or not.</param>
        public unsafe void PlayClip(string _clipName, bool _loop)
        {
            // The name must exist in the clip table or the lookup throws; asking for the clip
            // already playing keeps its time and loop flag untouched.
            SpriteAnimationClip clip = mAnimationData.mClips[_clipName];
            if (clip == mClip)
                return;

            mClip = clip;
            mLoopEnabled = (ushort) BELRAVELUtil.BoolToInt( &_loop );
            mDeltaTime = 0.0f;
            // Updating with the zeroed time fills in the size, colour, scale and roll for the
            // first frame at once.
            Update( ref mDeltaTime );
        }

        /// <summary>
        /// /// Allows the object instance to update its animation status.
        /// </summary>
        /// <param name="_deltaTime">The delta time the object is to apply.</param>
        public unsafe void Update(ref float _deltaTime)
        {
            SpriteAnimationClip clip = this.mClip;
            float deltaTime = mDeltaTime + _deltaTime;
            {
                float clipDuration = clip.mDuration;
                uint loopEnabled = mLoopEnabled;
                // Picks between two values without a branch: looping subtracts one duration,
                // otherwise time is clamped to the duration, which ends the loop. A zero duration
                // with looping on never leaves this loop.
                while (deltaTime > clipDuration)
                {
                    float wrappedTime = deltaTime - clipDuration;
                    nint wrappedTimeAddress = (nint) (&wrappedTime);
                    nint clipDurationAddress = (nint) (&clipDuration);
                    // With the flag at 1 the address of the wrapped time is chosen, with 0 the
                    // address of the duration, held in pointer-sized integers.
                    deltaTime = *(float*) (wrappedTimeAddress * (int) loopEnabled +
                                           clipDurationAddress * (1 - (int) loopEnabled));
                }
            }

            {
                SpriteAnimationFrame[] framesArray = clip.mFrames;
                fixed (SpriteAnimationFrame* frames = framesArray)
                {
                    SpriteAnimationFrame* currentFrame;
                    {
                        int count = framesArray.Length;
                        int currentFrameIndex = 0;
                        int n;
                        // Frames must be sorted by time; this finds the last frame whose time is
                        // not after the current time, or frame 0 if none.
                        for (n = 0; n < count; ++n)
                        {
                            if (frames[n].mTime > deltaTime)
                                break;
                            currentFrameIndex = n;
                        }

                        currentFrame = frames + currentFrameIndex;
                        SpriteSheetSample currentSheetSample =
                            mAnimationData.mSpriteSheetSamples[currentFrame->mSheetSample];

                        // The frame offset is taken away from both the sheet sample size and its
                        // offset.
                        this.mCurrentSizeAndOffset.X = currentSheetSample.mSize.X - currentFrame->mFrameOffset.X;
                        this.mCurrentSizeAndOffset.Y = currentSheetSample.mSize.Y - currentFrame->mFrameOffset.Y;
                        this.mCurrentSizeAndOffset.Z = currentSheetSample.mOffset.X - currentFrame->mFrameOffset.X;
                        this.mCurrentSizeAndOffset.W = currentSheetSample.mOffset.Y - currentFrame->mFrameOffset.Y;

                        // The last frame has nothing to blend towards, so its values are held.
                        if (currentFrameIndex + 1 == count)
                        {
                            mCurrentColor = currentFrame->mColor;
                            mCurrentScale = currentFrame->mScale;
                            mCurrentRoll = currentFrame->mRoll;
                        }
                        else
                        {
                            SpriteAnimationFrame* nextFrame = frames + (currentFrameIndex + 1);
                            // Two neighbouring frames with the same time divide by zero here.
                            float factor = (deltaTime - currentFrame->mTime)/(nextFrame->mTime - currentFrame->mTime);

                            Vector4.Lerp( ref currentFrame->mColor, ref nextFrame->mColor, factor, out mCurrentColor );
                            mCurrentScale = (nextFrame->mScale - currentFrame->mScale)*factor + currentFrame->mScale;
                            mCurrentRoll = (nextFrame->mRoll - currentFrame->mRoll)*factor + currentFrame->mRoll;
                        }
                    }
                }
            }
            mDeltaTime = deltaTime;
        }
    }
}
