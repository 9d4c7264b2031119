/*
 * Performs one direction of a Gaussian blur, or a plain downsample, as a full-screen quad pass.
 * The constructor picks a technique from the sample count and the channel mode, then computes
 * sample offsets and normalized Gaussian weights once. Each blur call uploads the source texture,
 * weights and offsets and draws to whatever render target the caller has bound. So the caller owns
 * the target choice, while this class owns the kernel.
 */
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;



namespace BELRAVEL.Graphics.PostProcess
{
    internal sealed class GaussinBlurRenderer
    {
        private readonly QuadRenderer mQuadRenderer;
        private readonly Effect mGaussianBlurEffect;
        private readonly EffectParameter mEffectParam_ColorMap;
        private readonly EffectParameter mEffectParam_SampleWeights;
        private readonly EffectParameter mEffectParam_SampleOffsets;
        private readonly EffectTechnique mBlurTechnique;
        private readonly EffectTechnique mDownSampleTechnique;
        private readonly float[] mSampleWeights;

        private readonly GraphicsDevice mGraphicsDevice;
        private readonly Vector2[] mSampleOffsets;
        internal GaussinBlurRenderer(GraphicsDevice _graphicsDevice,
                                     QuadRenderer _quadRenderer,
                                     AssetManager _assetManager,
                                     bool _isHorizontal,
                                     int _targetWidthOrHeight,
                                     SampleCount _sampleCount,
                                     bool _singleChannel,
                                     ref double _gaussinTheta)
        {
            mQuadRenderer = _quadRenderer;
            mGraphicsDevice = _graphicsDevice;
            mGaussianBlurEffect = _assetManager.Load<Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\GaussianBlur", AssetSession.Core);
            mEffectParam_ColorMap = mGaussianBlurEffect.Parameters["mColorMap"];
            mEffectParam_SampleOffsets = mGaussianBlurEffect.Parameters["mSampleOffsets"];
            mEffectParam_SampleWeights = mGaussianBlurEffect.Parameters["mSampleWeights"];

            if (_singleChannel)
            {
                // Adding the enum to a string uses its member name, so FiveSamples selects the
                // technique "FiveSamplesOneChannel".
                mBlurTechnique = mGaussianBlurEffect.Techniques[_sampleCount + "OneChannel"];
                mDownSampleTechnique = mGaussianBlurEffect.Techniques["DownSampleOneChannel"];
            }
            else
            {
                mBlurTechnique = mGaussianBlurEffect.Techniques[_sampleCount.ToString()];
                mDownSampleTechnique = mGaussianBlurEffect.Techniques["DownSample"];
            }

            // The enum's integer value sets how many weights and offsets there are.
            var weightCount = (int)_sampleCount;
            mSampleWeights = new float[weightCount];
            mSampleOffsets = new Vector2[weightCount];
            // Offsets depend only on direction and size, and weights only on theta, so both are
            // fixed for the life of this renderer.
            CalculateSampleOffsets(_isHorizontal, _targetWidthOrHeight);
            CalculateSampleWeights(ref _gaussinTheta);
        }



        public void DownSample(Texture _sourceTexture, RenderTarget2D _targetTexture)
        {
            mGraphicsDevice.SetRenderTarget(_targetTexture);
            mEffectParam_ColorMap.SetValue(_sourceTexture);
            mGaussianBlurEffect.CurrentTechnique = mDownSampleTechnique;
            mDownSampleTechnique.Passes[0].Apply();
            mQuadRenderer.RenderFullScreen();
        }



        /// <summary>
        /// Weights and offsets are uploaded on every call, so each draw uses this instance's kernel
        /// whatever was last set on the effect.
        /// </summary>
        public void BlurToCurrentRenderTarget(Texture _sourceTexture)
        {
            mEffectParam_ColorMap.SetValue(_sourceTexture);
            mEffectParam_SampleWeights.SetValue(mSampleWeights);
            mEffectParam_SampleOffsets.SetValue(mSampleOffsets);
            mGaussianBlurEffect.CurrentTechnique = mBlurTechnique;
            mBlurTechnique.Passes[0].Apply();
            mQuadRenderer.RenderFullScreen();
        }



        /// <summary>
        /// Index 0 holds the centre sample, and pair k fills slots 2k+1 and 2k+2 with the weight
        /// for distance k+1. All weights are then divided by their total so that they sum to 1,
        /// which also cancels the common factor alpha. With 5 weights and theta 1.5, 2*theta^2 is
        /// 4.5. The raw ratios are 1, 0.8007 (exp(-1/4.5)) and 0.4111 (exp(-4/4.5)), for a total of
        /// 3.4236, which gives about 0.2921 at the centre, then 0.2339 and 0.1201 on each side.
        /// </summary>
        private unsafe void CalculateSampleWeights(ref double _theta)
        {
            var twoThetaSquared = 2.0d * _theta * _theta;
            var alpha = 1.0d / Math.Sqrt(2.0d * Math.PI * _theta);

            // 先对被采样像素进行计算
            const int firstIndex = 0;
            var sampleWeights = mSampleWeights;
            var sampleWeightCount = sampleWeights.Length;
            // The array is pinned so that it can be written through a raw pointer.
            fixed (float* sampleWeightsPointer = sampleWeights)
            {
                sampleWeightsPointer[firstIndex] = (float)alpha;
                var totalWeight = sampleWeightsPointer[firstIndex];

                // 然后以两个一组的方式计算中间的采样权重
                var pairStepCount = sampleWeightCount / 2;
                for (var pairIndex = 0; pairIndex < pairStepCount; pairIndex++)
                {
                    var weightIndex = pairIndex + 1;
                    // The exponent is an integer, but dividing it by the double twoThetaSquared
                    // keeps the result fractional.
                    var exponent = -(weightIndex * weightIndex);
                    var delta = Math.Exp(exponent / twoThetaSquared);
                    var weight = (float)(alpha * delta);

                    var arrayIndex = pairIndex * 2;
                    sampleWeightsPointer[arrayIndex + 1] = weight;
                    sampleWeightsPointer[arrayIndex + 2] = weight;
                    totalWeight += weight * 2.0f;
                }

                // 整体缩放
                for (var weightIndex = 0; weightIndex < sampleWeightCount; weightIndex++)
                    sampleWeightsPointer[weightIndex] /= totalWeight;
            }
        }



        /// <summary>
        /// Slot 0 is never written and stays the zero vector, so the centre sample reads the pixel
        /// itself. Pair k samples at plus and minus 2k+1.5 texels along the blur axis. For a width
        /// of 640, pair 0 lies at ±1.5/640 and pair 1 at ±3.5/640 in texture coordinates.
        /// </summary>
        private void CalculateSampleOffsets(bool _isHorizontal, int _targetWidthOrHeight)
        {
            // The size of one texel along the blur axis, in texture coordinates.
            var delta = 1.0f / _targetWidthOrHeight;
            Vector2 deltaVector;
            if (_isHorizontal)
                deltaVector = new Vector2(delta, 0.0f);
            else
                deltaVector = new Vector2(0.0f, delta);

            var sampleOffsets = mSampleOffsets;
            var pairStepCount = mSampleOffsets.Length / 2;
            for (var pairIndex = 0; pairIndex < pairStepCount; pairIndex++)
            {
                var offset = pairIndex * 2 + 1.5f;
                Vector2.Multiply(ref deltaVector, offset, out var offsetVector);
                sampleOffsets[pairIndex * 2 + 1] = offsetVector;
                sampleOffsets[pairIndex * 2 + 2] = -offsetVector;
            }
        }
    }
}
