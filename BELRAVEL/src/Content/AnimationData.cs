/*
 * Holds skeletal animation content as parallel arrays: clip names matched by position to clips,
 * bind and inverse bind poses, and a skeleton hierarchy. The constructor stores the arrays the
 * content reader passes in as they are.
 */
using System;
using Microsoft.Xna.Framework;
using BELRAVEL.Content;

namespace BELRAVEL.Content
{
	public sealed class AnimationData
	{
        public const int MaxBonesSupported = 20;
        public const float FrameTimeIncrement = 16.666666f;

        public readonly string[] mClipNames;
        public readonly AnimationClip[] mClips;
        public readonly Transform[] mBindPose;
        public readonly Transform[] mInverseBindPose;
        public readonly UInt16[] mSkeletonHierarchy;

        public AnimationData(
            string[] _clipNames,
            AnimationClip[] _clips,
            Transform[] _bindPose,
            Transform[] _inverseBindPose,
            UInt16[] _skeletonHierarchy)
        {
            mClipNames = _clipNames;
            mClips = _clips;
            mBindPose = _bindPose;
            mInverseBindPose = _inverseBindPose;
            mSkeletonHierarchy = _skeletonHierarchy;
        }

        /// <summary>
        /// This is a linear, case-sensitive search, so names and clips must share positions. A name
        /// missing from mClipNames throws ArgumentOutOfRangeException with that name as the
        /// parameter name.
        /// </summary>
        public int GetClipIndex(string _clipName)
        {
            for (int i = 0; i < mClipNames.Length; ++i)
            {
                if (String.Equals(mClipNames[i], _clipName))
                {
                    return i;
                }
            }

            throw new ArgumentOutOfRangeException(_clipName);
        }
    }
}
