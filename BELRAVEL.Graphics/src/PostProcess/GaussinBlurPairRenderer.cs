/*
 * Applies a separable Gaussian blur at a fixed resolution using two same-sized render targets. A
 * horizontal pass writes into the private target B, and a vertical pass reads B and writes into
 * target A. The result is left in the public mBlurTargetA. Both directional renderers share one
 * QuadRenderer built for these dimensions and differ only in direction and in the size that sets
 * their texel step.
 */
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;



namespace BELRAVEL.Graphics.PostProcess
{
    internal sealed class GaussinBlurPairRenderer : IDisposable
    {
        private readonly GraphicsDevice mGraphicsDevice;
        private readonly GaussinBlurRenderer mHorizontalBlur;
        private readonly GaussinBlurRenderer mVerticalBlur;
        public readonly RenderTarget2D mBlurTargetA;
        private readonly RenderTarget2D mBlurTargetB;
        public GaussinBlurPairRenderer(AssetManager _assetManager, GraphicsDevice _graphicsDevice, int _targetWidth, int _targetHeight, SampleCount _sampleCount, bool _singleChannel, double _gaussinTheta)
        {
            mGraphicsDevice = _graphicsDevice;

            // The size of one texel of these targets in texture coordinates, for example (1/640,
            // 1/360) for a 640x360 target.
            var texelSize = new Vector2(1.0f / _targetWidth, 1.0f / _targetHeight);
            var quadRenderer = new QuadRenderer(_graphicsDevice, ref texelSize);
            mBlurTargetA = new RenderTarget2D(_graphicsDevice, _targetWidth, _targetHeight, false, SurfaceFormat.Color, DepthFormat.None);
            mBlurTargetB = new RenderTarget2D(_graphicsDevice, _targetWidth, _targetHeight, false, SurfaceFormat.Color, DepthFormat.None);

            mHorizontalBlur = new GaussinBlurRenderer(_graphicsDevice, quadRenderer, _assetManager, true, _targetWidth, _sampleCount, _singleChannel, ref _gaussinTheta);
            mVerticalBlur = new GaussinBlurRenderer(_graphicsDevice, quadRenderer, _assetManager, false, _targetHeight, _sampleCount, _singleChannel, ref _gaussinTheta);
        }



        /// <summary>
        /// Only the horizontal renderer's DownSample technique is used, with no blur weights.
        /// </summary>
        public void DownSample(Texture2D _sourceTexture, RenderTarget2D _targetTexture)
        {
            mHorizontalBlur.DownSample(_sourceTexture, _targetTexture);
        }



        /// <summary>
        /// The source may be mBlurTargetA itself. It is only read while B is bound as the target,
        /// and A is bound only for the vertical pass, which reads B.
        /// </summary>
        public void Render(Texture2D _sourceTexture)
        {
            mGraphicsDevice.SetRenderTarget(mBlurTargetB);
            mHorizontalBlur.BlurToCurrentRenderTarget(_sourceTexture);

            mGraphicsDevice.SetRenderTarget(mBlurTargetA);
            mVerticalBlur.BlurToCurrentRenderTarget(mBlurTargetB);
        }



        public void Dispose()
        {
            mBlurTargetA.Dispose();
            mBlurTargetB.Dispose();
        }
    }
}
