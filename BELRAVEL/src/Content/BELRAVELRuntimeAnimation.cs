/*
 * Runtime form of a skeletal animation clip: a duration, segment indices, keyframes that each hold
 * a time and bone index, and a transform array.
 */
using System;
using Microsoft.Xna.Framework;
using BELRAVEL.Content;

namespace BELRAVEL.Content
{
	public struct Keyframe
	{
        public Keyframe(float _time, ushort _boneIndex)
        {
            mTime = _time;
            mBoneIndex = _boneIndex;
        }

        public float mTime;
        public UInt16 mBoneIndex;
    }

	public sealed class AnimationClip
	{
        public float mDuration;
        public UInt16[] mSegmentIndices;
        public Keyframe[] mKeyframes;
        public Transform[] mTransforms;

        /// <summary>
        /// The arrays are stored by reference, and duration is copied from the ref argument.
        /// </summary>
        public AnimationClip(ref float _duration, UInt16[] _segmentIndices, Keyframe[] _keyframes, Transform[] _transforms)
        {
            mDuration = _duration;
            mSegmentIndices = _segmentIndices;
            mKeyframes = _keyframes;
            mTransforms = _transforms;
        }

        private AnimationClip()
        {
        }
	}
}
