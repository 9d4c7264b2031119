/*
 * Preallocates, for a fixed number of animations, one keyframe map set and one skinning transform
 * array each, both sized to MaxBonesSupported. These are the two kinds of object that Animation's
 * constructor takes.
 */
using BELRAVEL.Content;

namespace BELRAVEL.Framework.Graphics
{
    /// <summary>
    /// Four per-bone ushort arrays, a left and a right map for each of the main and secondary clip
    /// states.
    /// </summary>
    internal sealed class KeyframeMapData
    {
        public readonly ushort[] mMainLeftMap;

        public readonly ushort[] mMainRightMap;

        public readonly ushort[] mSecondaryLeftMap;

        public readonly ushort[] mSecondaryRightMap;

        public KeyframeMapData()
        {
            mMainLeftMap = new ushort[AnimationData.MaxBonesSupported];
            mMainRightMap = new ushort[AnimationData.MaxBonesSupported];
            mSecondaryLeftMap = new ushort[AnimationData.MaxBonesSupported];
            mSecondaryRightMap = new ushort[AnimationData.MaxBonesSupported];
        }
    }

    internal sealed class AnimationDataPool
    {
        public readonly KeyframeMapData[] mKeyframeMapData;

        public readonly Transform[][] mSkinningTransforms;

        /// <summary>
        /// All allocation happens here, up front. _maxAnimations of 0 gives empty arrays, and a
        /// negative value makes the array creation throw.
        /// </summary>
        public AnimationDataPool(int _maxAnimations)
        {
            // we could store these for each animation, but sharing is cheaper
            mKeyframeMapData = new KeyframeMapData[_maxAnimations];
            for (int i = 0; i < mKeyframeMapData.Length; i++)
            {
                mKeyframeMapData[i] = new KeyframeMapData();
            }

            mSkinningTransforms = new Transform[_maxAnimations][];

            // precalculate the space needed for skinning transforms
            for (int i = 0; i < mSkinningTransforms.Length; i++)
            {
                mSkinningTransforms[i] = new Transform[AnimationData.MaxBonesSupported];
            }
        }
    }
}
