/*
 * Holds sprite sheet animation data. SpriteAnimationData maps clip names to clips and owns one
 * array of sheet samples, each an offset and a size. Each clip is a frame array plus a duration. A
 * frame carries a ushort sample number, its time, an offset, a colour, a scale and a roll.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Content
{
	public struct SpriteSheetSample
	{
        public SpriteSheetSample(ref Vector2 _offset, ref Vector2 _size)
        {
            mOffset = _offset;
            mSize = _size;
        }

        public Vector2 mOffset;
        public Vector2 mSize;
	}

    public struct SpriteAnimationFrame
    {
        public SpriteAnimationFrame(ushort _sheetSample, float _time, ref Vector2 _frameOffset, ref Vector4 _color, ref float _scale, ref float _roll)
        {
            mSheetSample = _sheetSample;
            mTime = _time;
            mFrameOffset = _frameOffset;
            mColor = _color;
            mScale = _scale;
            mRoll = _roll;
        }

        /// <summary>
        /// This is a number rather than a SpriteSheetSample, so frames carry no sheet geometry;
        /// offsets and sizes live only in SpriteAnimationData.mSpriteSheetSamples.
        /// </summary>
        public ushort mSheetSample;
        public float mTime;
        public Vector2 mFrameOffset;
        public Vector4 mColor;
        public float mScale;
        public float mRoll;
    }

    public sealed class SpriteAnimationClip
    {
        public SpriteAnimationClip(SpriteAnimationFrame[] _frames, float _duration)
		{
			mFrames = _frames;
			mDuration = _duration;
		}

        public readonly SpriteAnimationFrame[] mFrames;
        public readonly float mDuration;
    }

    public sealed class SpriteAnimationData
    {
        public SpriteAnimationData(Dictionary<string, SpriteAnimationClip> _clips, SpriteSheetSample[] _spriteSheetSources)
        {
            mClips = _clips;
            mSpriteSheetSamples = _spriteSheetSources;
        }

        /// <summary>
        /// readonly fixes only the references; the dictionary and array contents can still change.
        /// </summary>
        public readonly Dictionary<string, SpriteAnimationClip> mClips;
        public readonly SpriteSheetSample[] mSpriteSheetSamples;
    }
}
