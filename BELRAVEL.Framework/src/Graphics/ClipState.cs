using BELRAVEL.Common;
using BELRAVEL.Content;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
    /// <summary>
    /// Defines a class for interpreting an animation.
    /// </summary>
    public sealed class ClipState
    {
        /// <summary>
        /// The play speed of the animation; 1 plays the clip at its own speed.
        /// </summary>
        public float mPlaySpeed;

        /// <summary>
        /// If the animation loops or not.
        /// </summary>
        public ushort mLoopEnabled;

        /// <summary>
        /// Milliseconds played into the clip, not a fraction; progress divides this by the clip
        /// duration.
        /// </summary>
        internal float mDeltaTime;
        internal float mDeltaLookAheadTime;
        internal AnimationClip mClip;

        /// <summary>
        /// Gets the current progress of the clip from 0.0 to 1.0 ...
        /// </summary>
        /// <param name="_clipProgress">A 0.0 to 1.0 progress value.</param>
        public void GetProgress(out float _clipProgress)
        {
            // Needs a clip assigned and a nonzero duration; a zero duration gives infinity or NaN
            // rather than an exception.
            _clipProgress = this.mDeltaTime / this.mClip.mDuration;
        }

        /// <summary>
        /// Gets the duration of the clip in milliseconds.
        /// </summary>
        /// <param name="_duration">The clip duration.</param>
        public void GetClipDuration(out float _duration)
        {
            _duration = this.mClip.mDuration;
        }
    }
}
