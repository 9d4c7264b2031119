/*
 * Adds bloom in three full-screen passes. Bright areas of the source are extracted into a
 * half-resolution target. That target is blurred at one third and at one half resolution by two
 * Gaussian blur pairs. A final pass combines the source with both blurred maps into the output
 * target. The blurred maps are bound to the effect once in the constructor. Because the render
 * targets stay the same objects, each frame's new contents are picked up without rebinding.
 */
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework.Graphics;
using System;



namespace BELRAVEL.Graphics.PostProcess
{
    internal sealed class BloomRenderer : IDisposable
    {
        private readonly QuadRenderer mQuadRenderer;
        private readonly GraphicsDevice mGraphicsDevice;

        private readonly GaussinBlurPairRenderer mBlurRendererA;
        private readonly GaussinBlurPairRenderer mBlurRendererB;

        private readonly Effect mBloomEffect;
        private readonly EffectParameter mEffectParam_ColorMap;
        private readonly EffectTechnique mEffectTechnique_Combine;
        private readonly EffectTechnique mEffectTechnique_ExtractBrights;
        internal BloomRenderer(GraphicsDevice _graphicsDevice, QuadRenderer _quadRenderer, AssetManager _assetManager, int _bufferWidth, int _bufferHeight)
        {
            mQuadRenderer = _quadRenderer;
            mGraphicsDevice = _graphicsDevice;

            // For a 1280x720 buffer, blur A uses 640x360 and blur B uses 426x240, as integer
            // division truncates.
            var blurRendererA_Width = _bufferWidth / 2;
            var blurRendererA_Height = _bufferHeight / 2;
            const double blurRendererA_GaussinTheta = 1.5d;
            mBlurRendererA = new GaussinBlurPairRenderer(_assetManager, _graphicsDevice, blurRendererA_Width, blurRendererA_Height, SampleCount.FiveSamples, false, blurRendererA_GaussinTheta);

            var blurRendererB_Width = _bufferWidth / 3;
            var blurRendererB_Height = _bufferHeight / 3;
            const double blurRendererB_GaussinTheta = 2.0d;
            mBlurRendererB = new GaussinBlurPairRenderer(_assetManager, _graphicsDevice, blurRendererB_Width, blurRendererB_Height, SampleCount.SevenSamples, false, blurRendererB_GaussinTheta);

            mBloomEffect = _assetManager.Load<Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\Bloom", AssetSession.Core);

            var parameters = mBloomEffect.Parameters;
            // Both blurred results end up in each pair's mBlurTargetA, so binding those targets
            // once is enough for every frame.
            parameters["mBlurredColorMapA"].SetValue(mBlurRendererA.mBlurTargetA);
            parameters["mBlurredColorMapB"].SetValue(mBlurRendererB.mBlurTargetA);
            // The starting threshold, which SetThreshold can replace later.
            parameters["mThreshold"].SetValue(0.4f);

            mEffectParam_ColorMap = parameters["mColorMap"];

            var techniques = mBloomEffect.Techniques;
            mEffectTechnique_Combine = techniques["Combine"];
            mEffectTechnique_ExtractBrights = techniques["ExtractBrights"];
        }



        public void SetThreshold(ref float _threshold)
        {
            mBloomEffect.Parameters["mThreshold"].SetValue(_threshold);
        }



        public void Render(Texture _sourceTexture, RenderTarget2D _renderTarget)
        {
            var blurRendererA = mBlurRendererA;
            var graphicsDevice = mGraphicsDevice;
            // Full-screen quads must overwrite their target completely, so depth testing and
            // blending are turned off for all passes below.
            graphicsDevice.DepthStencilState = DepthStencilState.None;
            graphicsDevice.BlendState = BlendState.Opaque;
            // 分离亮色
            {
                var technique = mEffectTechnique_ExtractBrights;

                // Bright pixels are written straight into blur A's first target at half
                // resolution, which later serves as the input of both blurs.
                graphicsDevice.SetRenderTarget(blurRendererA.mBlurTargetA);
                mEffectParam_ColorMap.SetValue(_sourceTexture);

                mBloomEffect.CurrentTechnique = technique;
                technique.Passes[0].Apply();
                mQuadRenderer.RenderFullScreen();
            }

            // 模糊亮色
            {
                // B must run first. A's Render writes its result back into mBlurTargetA, so after
                // it B would blur an image that is already blurred instead of the raw bright
                // pixels.
                mBlurRendererB.Render(blurRendererA.mBlurTargetA);

                blurRendererA.Render(blurRendererA.mBlurTargetA);
            }

            // 组合泛色
            {
                var technique = mEffectTechnique_Combine;

                // Combine reads the source again together with both blurred maps and writes the
                // composite to the caller's target.
                graphicsDevice.SetRenderTarget(_renderTarget);
                mEffectParam_ColorMap.SetValue(_sourceTexture);

                mBloomEffect.CurrentTechnique = technique;
                technique.Passes[0].Apply();
                mQuadRenderer.RenderFullScreen();
            }
        }



        public void Dispose()
        {
            mBlurRendererA.Dispose();
            mBlurRendererB.Dispose();
        }
    }
}
