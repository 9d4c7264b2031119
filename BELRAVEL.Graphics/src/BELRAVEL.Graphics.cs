/*
 * Renders a frame through a fixed chain of passes over up to six scene renderers: a two-half light
 * map, a G-buffer, a blur of the normal/gloss/shadow target, additive light accumulation, opaque
 * and transparent colour passes, bloom and a final full-screen pass to the back buffer. Scene
 * renderers arrive through a double-buffered channel, and FlipBuffers must run before Render so
 * the pile just filled becomes the one Render reads. Every pass walks the renderers by list
 * position, and position i always uses the stencil reference 0x80 shifted right i times, so each
 * renderer's pixels carry their own stencil bit. A nested debug renderer can then overlay one
 * intermediate target on screen. The second namespace block adds plain data types: camera
 * matrices, pass flags, material enums, a material callback and blur sample counts.
 */
namespace BELRAVEL.Graphics {
    using System;

    /// <summary>
    /// Owns every render target, depth-stencil state, blend state and core effect used by the
    /// frame, and builds them all in the constructor. Render reads only
    /// mSceneRendererChannel.ReadBuffer, so renderers added to the write side are drawn only after
    /// the next FlipBuffers.
    /// </summary>
    public sealed class SceneRendererManager : System.IDisposable {
        #region fields

        /// <summary>
        /// Sets the capacity of both channel piles and the length of all five stencil-state arrays,
        /// so no pass can index past renderer position 5. Halving 0x80 six times gives 0x80, 0x40,
        /// 0x20, 0x10, 0x08 and 0x04, one distinct stencil bit per position.
        /// </summary>
        public const int MaxSceneRenderers = 6;

        private readonly Microsoft.Xna.Framework.Graphics.GraphicsDevice mGraphicsDevice;
        private readonly BELRAVEL.Graphics.QuadRenderer mQuadRenderer;
        /// <summary>
        /// Holds two piles of scene renderers, each created with room for MaxSceneRenderers; one is
        /// read by Render while the other is filled for the next frame.
        /// </summary>
        public readonly DoubleBuffer<Pile<SceneRenderer>> mSceneRendererChannel;
        /// <summary>
        /// Reciprocal of the working buffer size; for a 1280x720 working buffer this is (1/1280,
        /// 1/720). QuadRenderer receives it by reference at construction.
        /// </summary>
        public readonly Microsoft.Xna.Framework.Vector2 mInverseViewportSize;
        public readonly Microsoft.Xna.Framework.Vector2 mFinalViewportSize;
        public readonly Microsoft.Xna.Framework.Vector2 mInverseFinalViewportSize;
        private readonly BELRAVEL.Graphics.DirectionalLightRenderer mLightRenderer;
        /// <summary>
        /// Each of these five arrays is indexed by renderer position, so entry i holds the stencil
        /// reference 0x80 &gt;&gt; i and a pass swaps in entry i just before calling renderer i.
        /// </summary>
        private readonly Microsoft.Xna.Framework.Graphics.DepthStencilState[] mDirectionalLightDepthStencilStates;
        private readonly Microsoft.Xna.Framework.Graphics.DepthStencilState[] mMeshLightDepthStencilStates;
        private readonly Microsoft.Xna.Framework.Graphics.DepthStencilState[] mOpaqueDepthStencilStates;
        private readonly Microsoft.Xna.Framework.Graphics.DepthStencilState[] mTransparentDepthStencilStates;
        private readonly Microsoft.Xna.Framework.Graphics.DepthStencilState[] mClearDepthStencilStates;
        /// <summary>
        /// Additive blend with factor One on both sides for colour and alpha, so each light adds to
        /// what is already in the target: 0.3 plus 0.4 gives 0.7, and sums above 1.0 clamp in the
        /// 8-bit Color format.
        /// </summary>
        private readonly Microsoft.Xna.Framework.Graphics.BlendState mLightBlendState;
        /// <summary>
        /// Height of the light map and the side of each of its two square halves; the target itself
        /// is twice this wide.
        /// </summary>
        private readonly int mLightMapSize;

        internal readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D mLightMapTarget;
        internal readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D mMainColorTargetA;
        internal readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D mMainColorTargetB;
        internal readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D mNormalGlossShadowTarget;
        internal readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D mDepthLayerTarget;
        internal readonly Microsoft.Xna.Framework.Graphics.RenderTarget2D mLightAccumulationTarget;
        /// <summary>
        /// Multiple render targets for the G-buffer pass. Only mNormalGlossShadowTarget has a
        /// depth-stencil buffer, so it is listed first and depth and stencil tests in that pass run
        /// against its buffer.
        /// </summary>
        private readonly Microsoft.Xna.Framework.Graphics.RenderTargetBinding[] mGBufferBindings;

        /// <summary>
        /// Value assigned between renderer calls in GBufferPass and LightAccumulationPass; renderer
        /// i sees the value current during its own call. With four renderers GBufferPass gives 1.0,
        /// 0.75, 0.5 and 0.25.
        /// </summary>
        internal float mLayerValue;
        /// <summary>
        /// Size of one light-map texel in UV space; X uses twice the size because the target holds
        /// two halves side by side. For a size of 512 this is (1/1024, 1/512).
        /// </summary>
        internal readonly Microsoft.Xna.Framework.Vector2 mLightMapTexelSize;
        private readonly Microsoft.Xna.Framework.Graphics.Effect mLightMapEffect;
        private readonly Microsoft.Xna.Framework.Graphics.Effect mFillDepthWithLayerEffect;
        private readonly Microsoft.Xna.Framework.Graphics.Effect mClearDepthEffect;
        private readonly BELRAVEL.Graphics.PostProcess.BloomRenderer mBloomRenderer;
        private readonly Microsoft.Xna.Framework.Graphics.Effect mFinalEffect;
        private readonly BELRAVEL.Graphics.PostProcess.GaussinBlurPairRenderer mShadowMapBlurRenderer;
        private readonly SceneDebugRenderer mSceneDebugRenderer;

        #endregion

        #region methods

        public SceneRendererManager(
            Microsoft.Xna.Framework.Graphics.GraphicsDevice _graphicsDevice,
            BELRAVEL.Content.Reading.AssetManager _assetManager,
            int _lightMapSize,
            int _workingBufferWidth, int _workingBufferHeight)
            {
                this.mGraphicsDevice = _graphicsDevice;
                // Both piles get the same fixed capacity so the two sides of the channel can swap
                // roles without resizing.
                this.mSceneRendererChannel = new DoubleBuffer<Pile<BELRAVEL.Graphics.SceneRenderer>>(new Pile<BELRAVEL.Graphics.SceneRenderer>(MaxSceneRenderers), new Pile<BELRAVEL.Graphics.SceneRenderer>(MaxSceneRenderers));

                {
                    // The final viewport follows the back buffer, which can differ from the
                    // working buffer size used by every intermediate target.
                    Microsoft.Xna.Framework.Graphics.PresentationParameters presentationParameters = _graphicsDevice.PresentationParameters;
                    this.mFinalViewportSize = new Microsoft.Xna.Framework.Vector2(presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight);
                    // Float division, so a 1920x1080 back buffer yields (1/1920, 1/1080).
                    this.mInverseFinalViewportSize = new Microsoft.Xna.Framework.Vector2(1 / mFinalViewportSize.X, 1 / mFinalViewportSize.Y);
                }

                // Must be set before the next line, which passes this field by reference to
                // QuadRenderer.
                this.mInverseViewportSize = new Microsoft.Xna.Framework.Vector2(1f / _workingBufferWidth, 1f / _workingBufferHeight);
                this.mQuadRenderer = new BELRAVEL.Graphics.QuadRenderer(_graphicsDevice, ref this.mInverseViewportSize);
                this.mLayerValue = 0;
                this.mLightMapSize = _lightMapSize;
                {
                    float size = _lightMapSize;
                    // Casting to float first keeps these as float reciprocals rather than integer
                    // division.
                    this.mLightMapTexelSize = new Microsoft.Xna.Framework.Vector2(1 / (size * 2), 1 / size);
                }

                // First G-buffer target; it carries the Depth24Stencil8 buffer that receives the
                // stencil bits written in GBufferPass.
                this.mNormalGlossShadowTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_graphicsDevice, _workingBufferWidth, _workingBufferHeight, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.Depth24Stencil8, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                // Has no depth buffer of its own; FillDepthWithLayer later samples it to build
                // depth for the light accumulation target.
                this.mDepthLayerTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_graphicsDevice, _workingBufferWidth, _workingBufferHeight, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.None, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                this.mGBufferBindings = new Microsoft.Xna.Framework.Graphics.RenderTargetBinding[2];
                this.mGBufferBindings[0] = this.mNormalGlossShadowTarget;
                this.mGBufferBindings[1] = this.mDepthLayerTarget;
                // Built before the light renderer because the directional light renderer below is
                // handed this blur renderer's mBlurTargetA.
                this.mShadowMapBlurRenderer = new BELRAVEL.Graphics.PostProcess.GaussinBlurPairRenderer(_assetManager, this.mGraphicsDevice, _workingBufferWidth, _workingBufferHeight, BELRAVEL.Graphics.PostProcess.SampleCount.FiveSamples, true, 2);
                // HalfSingle colour with its own 16-bit depth; LightMapPass draws index 0 into the
                // left half and index 1 into the right half.
                this.mLightMapTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_graphicsDevice, _lightMapSize * 2, _lightMapSize, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.HalfSingle, Microsoft.Xna.Framework.Graphics.DepthFormat.Depth16, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                this.mLightAccumulationTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_graphicsDevice, _workingBufferWidth, _workingBufferHeight, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.Depth24Stencil8, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                this.mMainColorTargetA = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_graphicsDevice, _workingBufferWidth, _workingBufferHeight, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.Depth24Stencil8, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                // A and B share the same size and formats; MainPasses draws into A, and FinalPass
                // samples B.
                this.mMainColorTargetB = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_graphicsDevice, _workingBufferWidth, _workingBufferHeight, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.Depth24Stencil8, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                this.mBloomRenderer = new BELRAVEL.Graphics.PostProcess.BloomRenderer(_graphicsDevice, this.mQuadRenderer, _assetManager, _workingBufferWidth, _workingBufferHeight);
                // The directional light renderer reads both the raw normal/gloss/shadow target and
                // the blurred copy, which is why Render runs the blur before light accumulation.
                this.mLightRenderer = new BELRAVEL.Graphics.DirectionalLightRenderer(this.mNormalGlossShadowTarget, this.mShadowMapBlurRenderer.mBlurTargetA, this.mQuadRenderer, _assetManager);
                this.mLightBlendState = new Microsoft.Xna.Framework.Graphics.BlendState();
                this.mLightBlendState.AlphaBlendFunction = Microsoft.Xna.Framework.Graphics.BlendFunction.Add;
                this.mLightBlendState.AlphaDestinationBlend = Microsoft.Xna.Framework.Graphics.Blend.One;
                this.mLightBlendState.AlphaSourceBlend = Microsoft.Xna.Framework.Graphics.Blend.One;
                this.mLightBlendState.ColorBlendFunction = Microsoft.Xna.Framework.Graphics.BlendFunction.Add;
                this.mLightBlendState.ColorDestinationBlend = Microsoft.Xna.Framework.Graphics.Blend.One;
                this.mLightBlendState.ColorSourceBlend = Microsoft.Xna.Framework.Graphics.Blend.One;

                {
                    Microsoft.Xna.Framework.Graphics.DepthStencilState state;
                    // Reference starts at bit 7 and is shifted right once per renderer position,
                    // giving position 0 the highest value.
                    int reference = 0x00000080;
                    this.mDirectionalLightDepthStencilStates = new Microsoft.Xna.Framework.Graphics.DepthStencilState[MaxSceneRenderers];
                    for (int k = 0; k < this.mDirectionalLightDepthStencilStates.Length; ++k) {
                        state = new Microsoft.Xna.Framework.Graphics.DepthStencilState();
                        state.DepthBufferWriteEnable = false;
                        state.DepthBufferEnable = true;
                        // Strict Less with depth writes off: lights are clipped against the depth
                        // that FillDepthWithLayer writes but never change it.
                        state.DepthBufferFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.Less;
                        state.StencilEnable = true;
                        // The reference is compared against the stored stencil, so position i
                        // passes only where the stored value is at most 0x80 >> i, that is where
                        // no earlier renderer's light already claimed the pixel; Replace then
                        // writes its own bit.
                        state.StencilFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.GreaterEqual;
                        state.StencilPass = Microsoft.Xna.Framework.Graphics.StencilOperation.Replace;
                        state.ReferenceStencil = reference;
                        this.mDirectionalLightDepthStencilStates[k] = state;
                        reference >>= 1;
                    }
                }
                {
                    Microsoft.Xna.Framework.Graphics.DepthStencilState state;
                    int reference = 0x00000080;
                    this.mMeshLightDepthStencilStates = new Microsoft.Xna.Framework.Graphics.DepthStencilState[MaxSceneRenderers];
                    for (int k = 0; k < this.mMeshLightDepthStencilStates.Length; ++k) {
                        state = new Microsoft.Xna.Framework.Graphics.DepthStencilState();
                        state.DepthBufferWriteEnable = false;
                        // Depth is ignored entirely; the stencil alone decides coverage.
                        state.DepthBufferEnable = false;
                        state.StencilEnable = true;
                        // Equal with Keep draws only where the stored value matches this
                        // position's bit, that is pixels its directional lights marked during the
                        // same pass, and leaves the stencil unchanged.
                        state.StencilFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.Equal;
                        state.StencilPass = Microsoft.Xna.Framework.Graphics.StencilOperation.Keep;
                        state.ReferenceStencil = reference;
                        this.mMeshLightDepthStencilStates[k] = state;
                        reference >>= 1;
                    }
                }
                {
                    Microsoft.Xna.Framework.Graphics.DepthStencilState state;
                    int reference = 0x00000080;
                    this.mOpaqueDepthStencilStates = new Microsoft.Xna.Framework.Graphics.DepthStencilState[MaxSceneRenderers];
                    for (int k = 0; k < this.mOpaqueDepthStencilStates.Length; k++) {
                        state = new Microsoft.Xna.Framework.Graphics.DepthStencilState();
                        state.DepthBufferEnable = true;
                        state.DepthBufferWriteEnable = true;
                        state.StencilEnable = true;
                        // Same GreaterEqual and Replace rule as the light states, plus depth
                        // writes: after renderer 0 writes 0x80, renderer 1 with 0x40 fails on
                        // those pixels, so earlier renderers stay on top.
                        state.StencilFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.GreaterEqual;
                        state.StencilPass = Microsoft.Xna.Framework.Graphics.StencilOperation.Replace;
                        state.ReferenceStencil = reference;
                        this.mOpaqueDepthStencilStates[k] = state;
                        reference >>= 1;
                    }
                }
                {
                    Microsoft.Xna.Framework.Graphics.DepthStencilState state;
                    int reference = 0x00000080;
                    this.mTransparentDepthStencilStates = new Microsoft.Xna.Framework.Graphics.DepthStencilState[MaxSceneRenderers];
                    for (int k = 0; k < this.mTransparentDepthStencilStates.Length; ++k) {
                        state = new Microsoft.Xna.Framework.Graphics.DepthStencilState();
                        state.DepthBufferEnable = true;
                        // Transparent geometry is depth-tested against opaque depth but writes
                        // none, while still tagging covered pixels with its renderer's bit.
                        state.DepthBufferWriteEnable = false;
                        state.StencilEnable = true;
                        state.StencilFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.GreaterEqual;
                        state.StencilPass = Microsoft.Xna.Framework.Graphics.StencilOperation.Replace;
                        state.ReferenceStencil = reference;
                        this.mTransparentDepthStencilStates[k] = state;
                        reference >>= 1;
                    }
                }
                {
                    Microsoft.Xna.Framework.Graphics.DepthStencilState state;
                    int reference = 0x00000080;
                    this.mClearDepthStencilStates = new Microsoft.Xna.Framework.Graphics.DepthStencilState[MaxSceneRenderers];
                    for (int k = 0; k < this.mClearDepthStencilStates.Length; ++k) {
                        state = new Microsoft.Xna.Framework.Graphics.DepthStencilState();
                        state.DepthBufferEnable = true;
                        state.DepthBufferWriteEnable = true;
                        // Depth test NotEqual with writes on, restricted by stencil Equal to
                        // pixels owned by this position; MainPasses uses it for the ClearDepth
                        // quad between transparent renderers.
                        state.DepthBufferFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.NotEqual;
                        state.StencilEnable = true;
                        state.StencilFunction = Microsoft.Xna.Framework.Graphics.CompareFunction.Equal;
                        state.StencilPass = Microsoft.Xna.Framework.Graphics.StencilOperation.Keep;
                        state.ReferenceStencil = reference;
                        this.mClearDepthStencilStates[k] = state;
                        reference >>= 1;
                    }
                }
                this.mClearDepthEffect = _assetManager.Load<Microsoft.Xna.Framework.Graphics.Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\ClearDepth", BELRAVEL.Content.Reading.AssetSession.Deferred);
                this.mFillDepthWithLayerEffect = _assetManager.Load<Microsoft.Xna.Framework.Graphics.Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\FillDepthWithLayer", BELRAVEL.Content.Reading.AssetSession.Deferred);

                {
                    Microsoft.Xna.Framework.Graphics.EffectParameterCollection parameters = this.mFillDepthWithLayerEffect.Parameters;
                    // The depth-layer target is bound once here and stays bound, so the effect
                    // always samples the target filled by GBufferPass.
                    parameters["mDepthLayer"].SetValue(this.mDepthLayerTarget);
                    parameters["mClearColor"].SetValue(Microsoft.Xna.Framework.Color.Transparent.ToVector4());
                }
                this.mFinalEffect = _assetManager.Load<Microsoft.Xna.Framework.Graphics.Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\Final", BELRAVEL.Content.Reading.AssetSession.Deferred);

                {
                    Microsoft.Xna.Framework.Graphics.EffectParameterCollection parameters = this.mFinalEffect.Parameters;
                    // FinalPass samples target B, the second target handed to the bloom renderer
                    // in Render.
                    parameters["mColorMap"].SetValue(this.mMainColorTargetB);
                    int width = _graphicsDevice.PresentationParameters.BackBufferWidth, height = _graphicsDevice.PresentationParameters.BackBufferHeight;
                    parameters["mInverseFinalViewportSize"].SetValue(this.mInverseFinalViewportSize);
                    // These constants are scaled by the back-buffer size read at construction; for
                    // a width of 1280, 0.5 / 1280 gives 0.000390625. They are set nowhere else in
                    // this class.
                    parameters["ConsoleSharpness"].SetValue(new Microsoft.Xna.Framework.Vector4(-0.5f / width, -0.5f / height, 0.5f / width, 0.5f / height));
                    parameters["ConsoleOpt1"].SetValue(new Microsoft.Xna.Framework.Vector4(-2f / width, -2f / height, 2f / width, 2f / height));
                    parameters["ConsoleOpt2"].SetValue(new Microsoft.Xna.Framework.Vector4(8f / width, 8f / height, -4f / width, -4f / height));
                }
                this.mLightMapEffect = _assetManager.Load<Microsoft.Xna.Framework.Graphics.Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\LightMap", BELRAVEL.Content.Reading.AssetSession.Deferred);
                // Built last because Update later reads this manager's targets and quad renderer.
                this.mSceneDebugRenderer = new SceneDebugRenderer(_assetManager);
        }

        /// <summary>
        /// Empties the pile Render has been reading, flips the channel, then flips the scene
        /// channel of every renderer now in ReadBuffer, so each renderer's scene data moves forward
        /// in step with the renderer list.
        /// </summary>
        public void FlipBuffers() {
            DoubleBuffer<Pile<BELRAVEL.Graphics.SceneRenderer>> sceneRendererChannel = this.mSceneRendererChannel;
            sceneRendererChannel.ReadBuffer.Clear();
            sceneRendererChannel.Flip();
            Pile<BELRAVEL.Graphics.SceneRenderer> readBuffer = sceneRendererChannel.ReadBuffer;
            for (int count = readBuffer.Count, j = 0; j < count; ++j) {
                readBuffer[j].mSceneChannel.Flip();
            }
        }

        /// <summary>
        /// Runs PrepareForRender on every renderer before any drawing, then the passes in a fixed
        /// order. Each pass needs the one before it: light accumulation uses the G-buffer and its
        /// blur, bloom uses the main colour target, and FinalPass shows bloom's output.
        /// </summary>
        public void Render() {
            Pile<SceneRenderer> readBuffer = this.mSceneRendererChannel.ReadBuffer;
            // Iterates the pile's backing array up to Count, so entries past Count are never
            // touched.
            SceneRenderer[] sceneRenderers = readBuffer.mObjects;
            int sceneRendererCount = readBuffer.Count;
            for (int i = 0; i < sceneRendererCount; ++i) {
                sceneRenderers[i].PrepareForRender();
            }
            this.LightMapPass(sceneRenderers, sceneRendererCount);
            this.GBufferPass(sceneRenderers, sceneRendererCount);
            // Must follow GBufferPass, since it reads the normal/gloss/shadow target that pass
            // just filled, and precede LightAccumulationPass, whose light renderer reads the
            // blurred result.
            this.mShadowMapBlurRenderer.Render(this.mNormalGlossShadowTarget);
            this.LightAccumulationPass(sceneRenderers, sceneRendererCount);
            this.MainPasses(sceneRenderers, sceneRendererCount);
            // Takes main colour target A, filled by MainPasses, and target B, which FinalPass
            // samples next.
            this.mBloomRenderer.Render(this.mMainColorTargetA, this.mMainColorTargetB);
            this.FinalPass();
            // Runs after FinalPass and draws to the back buffer too, so while a debug view is
            // selected it covers the final image; its return value is not used here.
            this.mSceneDebugRenderer.Update(this);
        }

        /// <summary>
        /// Releases the targets, states, effects and the blur, bloom and debug renderers created in
        /// the constructor.
        /// </summary>
        public void Dispose() {
            this.mMainColorTargetB.Dispose();
            this.mNormalGlossShadowTarget.Dispose();
            this.mDepthLayerTarget.Dispose();
            this.mLightAccumulationTarget.Dispose();
            this.mMainColorTargetA.Dispose();
            this.mLightMapTarget.Dispose();
            this.mLightBlendState.Dispose();
            this.mShadowMapBlurRenderer.Dispose();
            // One loop serves all five state arrays because each was built with MaxSceneRenderers
            // entries.
            for (int j = 0; j < mDirectionalLightDepthStencilStates.Length; ++j) {
                this.mDirectionalLightDepthStencilStates[j].Dispose();
                this.mMeshLightDepthStencilStates[j].Dispose();
                this.mOpaqueDepthStencilStates[j].Dispose();
                this.mTransparentDepthStencilStates[j].Dispose();
                this.mClearDepthStencilStates[j].Dispose();
            }
            this.mFillDepthWithLayerEffect.Dispose();
            this.mClearDepthEffect.Dispose();
            this.mFinalEffect.Dispose();
            this.mLightMapEffect.Dispose();
            this.mBloomRenderer.Dispose();
            this.mSceneDebugRenderer.Dispose();
        }

        public void SetBloomThreshold(float _threshold) {
            // Passes the method's own copy of the threshold by reference, so the caller's variable
            // is never changed.
            this.mBloomRenderer.SetThreshold(ref _threshold);
        }

        /// <summary>
        /// Draws every renderer twice into the light map, once per half, with index 0 and then 1 so
        /// each half holds a separate view.
        /// </summary>
        private void LightMapPass(SceneRenderer[] _sceneRenderers, int _sceneRendererCount) {
            Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice = this.mGraphicsDevice;
            graphicsDevice.SetRenderTarget(this.mLightMapTarget);
            graphicsDevice.DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState.Default;
            graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
            // White clear colour and depth 1.0, so texels no renderer touches hold the largest
            // value in both colour and depth.
            graphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.ClearOptions.Target | Microsoft.Xna.Framework.Graphics.ClearOptions.DepthBuffer, Microsoft.Xna.Framework.Color.White, 1.0f, 0);

            int lightMapSize = this.mLightMapSize;
            // Square viewport over the left half; with a size of 512 it covers x 0 to 511 of the
            // 1024-wide target.
            Microsoft.Xna.Framework.Graphics.Viewport viewport = new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, lightMapSize, lightMapSize);
            graphicsDevice.Viewport = viewport;
            for (int j = 0; j < _sceneRendererCount; ++j) {
                _sceneRenderers[j].RenderLightMap(this.mLightMapEffect, 0);
            }
            // Shifting X by one size moves the same square viewport onto the right half, x 512 to
            // 1023 in that example.
            viewport.X = lightMapSize;
            graphicsDevice.Viewport = viewport;
            for (int j = 0; j < _sceneRendererCount; ++j) {
                _sceneRenderers[j].RenderLightMap(this.mLightMapEffect, 1);
            }
        }

        /// <summary>
        /// Draws normals, depth layer and stencil for each renderer in list order, tagging its
        /// pixels with its stencil bit.
        /// </summary>
        private void GBufferPass(SceneRenderer[] _sceneRenderers, int _sceneRendererCount) {
            Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice = this.mGraphicsDevice;
            graphicsDevice.SetRenderTargets(this.mGBufferBindings);
            // Stencil cleared to 0 so the first renderer's GreaterEqual test passes wherever its
            // depth test does.
            graphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.ClearOptions.Target | Microsoft.Xna.Framework.Graphics.ClearOptions.Stencil | Microsoft.Xna.Framework.Graphics.ClearOptions.DepthBuffer, Microsoft.Xna.Framework.Color.Transparent, 1.0f, 0);
            graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
            Microsoft.Xna.Framework.Graphics.DepthStencilState[] stencils = this.mOpaqueDepthStencilStates;
            // Splits the 0 to 1 range into one band per renderer; with four renderers offset is
            // 0.25.
            float offset = 1.0f / _sceneRendererCount;
            this.mLayerValue = 1.0f;
            for (int i = 0; i < _sceneRendererCount; ++i) {
                graphicsDevice.DepthStencilState = stencils[i];
                _sceneRenderers[i].RenderNormalDepthStencil();
                this.mLayerValue -= offset;
            }
        }

        /// <summary>
        /// Fills depth from the depth layer, then adds every renderer's directional lights and
        /// afterwards its mesh-based lights into the light accumulation target.
        /// </summary>
        private void LightAccumulationPass(SceneRenderer[] _sceneRenderers, int _sceneRendererCount) {
            Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice = this.mGraphicsDevice;
            graphicsDevice.SetRenderTarget(this.mLightAccumulationTarget);
            // Colour is not cleared here; only depth and stencil start fresh before the
            // full-screen depth fill.
            graphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.ClearOptions.Stencil | Microsoft.Xna.Framework.Graphics.ClearOptions.DepthBuffer, Microsoft.Xna.Framework.Color.Transparent, 1.0f, 0);
            graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
            graphicsDevice.DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState.Default;
            // After depth and stencil are cleared, a full-screen FillDepthWithLayer quad writes
            // depth into the light accumulation target from the depth-layer buffer. The
            // directional-light depth test (Less, no writes) then depends on that depth.
            Microsoft.Xna.Framework.Graphics.EffectTechnique technique = this.mFillDepthWithLayerEffect.Techniques[0];
            this.mFillDepthWithLayerEffect.CurrentTechnique = technique;
            technique.Passes[0].Apply();
            this.mQuadRenderer.RenderFullScreen();
            // Switched to additive blending only after the depth fill, so the fill itself draws
            // opaque.
            graphicsDevice.BlendState = this.mLightBlendState;
            Microsoft.Xna.Framework.Graphics.DepthStencilState[] directionalStencils = this.mDirectionalLightDepthStencilStates;
            float offset = 1.0f / _sceneRendererCount;
            // Starts at the middle of renderer 0's band; with four renderers the values are 0.875,
            // 0.625, 0.375 and 0.125, each halfway inside the band GBufferPass used.
            this.mLayerValue = 1.0f - offset * 0.5f;
            for (int i = 0; i < _sceneRendererCount; ++i) {
                graphicsDevice.DepthStencilState = directionalStencils[i];
                _sceneRenderers[i].RenderDirectionalLights(this.mLightRenderer);
                this.mLayerValue -= offset;
            }
            Microsoft.Xna.Framework.Graphics.DepthStencilState[] meshLightStencils = this.mMeshLightDepthStencilStates;
            // Runs only after every directional light, because the Equal stencil test needs the
            // bits those draws wrote into this target's stencil.
            for (int i = 0; i < _sceneRendererCount; ++i) {
                graphicsDevice.DepthStencilState = meshLightStencils[i];
                _sceneRenderers[i].RenderMeshBasedLights();
            }
        }

        /// <summary>
        /// Draws opaque geometry front to back by position, then transparent geometry back to front
        /// into main colour target A.
        /// </summary>
        private void MainPasses(SceneRenderer[] _sceneRenderers, int _sceneRendererCount) {
            Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice = this.mGraphicsDevice;
            graphicsDevice.SetRenderTarget(this.mMainColorTargetA);
            Microsoft.Xna.Framework.Color background = Microsoft.Xna.Framework.Color.Black;
            // Black background and fresh depth and stencil; the stencil bits from GBufferPass live
            // in a different target and do not carry over.
            graphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.ClearOptions.Target | Microsoft.Xna.Framework.Graphics.ClearOptions.Stencil | Microsoft.Xna.Framework.Graphics.ClearOptions.DepthBuffer, background, 1.0f, 0);
            graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
            Microsoft.Xna.Framework.Graphics.DepthStencilState[] opaqueStencils = this.mOpaqueDepthStencilStates;
            int i;
            // Position 0 draws first, so its stencil bit makes later renderers fail on the same
            // pixels.
            for (i = 0; i < _sceneRendererCount; ++i) {
                graphicsDevice.DepthStencilState = opaqueStencils[i];
                _sceneRenderers[i].RenderMainOpaque();
            }
            Microsoft.Xna.Framework.Graphics.Effect clearDepthEffect = this.mClearDepthEffect;
            Microsoft.Xna.Framework.Graphics.EffectTechnique technique = clearDepthEffect.Techniques[0];
            clearDepthEffect.CurrentTechnique = technique;
            // Non-premultiplied alpha blending for every transparent draw and for the ClearDepth
            // quads between them.
            graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied;
            Microsoft.Xna.Framework.Graphics.DepthStencilState[] transparentStencils = this.mTransparentDepthStencilStates;
            Microsoft.Xna.Framework.Graphics.DepthStencilState[] clearStencils = this.mClearDepthStencilStates;
            // Reverse order: the last renderer's transparent geometry is drawn first so renderer
            // 0's is blended on top.
            for (i = _sceneRendererCount - 1; i > -1; --i) {
                graphicsDevice.DepthStencilState = transparentStencils[i];
                _sceneRenderers[i].RenderMainTransparent();
                // After renderer i, with i above 0, a ClearDepth quad is drawn over pixels
                // carrying i's stencil bit; renderer 0 is drawn last, so no quad follows it.
                if (i > 0) {
                    graphicsDevice.DepthStencilState = clearStencils[i];
                    technique.Passes[0].Apply();
                    this.mQuadRenderer.RenderFullScreen();
                }
            }
        }

        /// <summary>
        /// Draws one full-screen quad with the final effect to the back buffer, sampling target B.
        /// </summary>
        private void FinalPass() {
            Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice = this.mGraphicsDevice;
            // Null selects the back buffer; depth testing is off since only the one quad is drawn.
            graphicsDevice.SetRenderTarget(null);
            graphicsDevice.DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState.None;
            graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
            Microsoft.Xna.Framework.Graphics.EffectTechnique technique = this.mFinalEffect.Techniques[0];
            this.mFinalEffect.CurrentTechnique = technique;
            technique.Passes[0].Apply();
            this.mQuadRenderer.RenderFullScreen();
        }

        #endregion

        /// <summary>
        /// Overlays one intermediate target on the back buffer; a key or button combination cycles
        /// which target is shown.
        /// </summary>
        private sealed class SceneDebugRenderer : System.IDisposable {
            #region fields

            /// <summary>
            /// Remembers whether the combination was held on the previous Update, so one press
            /// advances the view once.
            /// </summary>
            private bool mButtonOrKeyDown;
            /// <summary>
            /// Current view; None means nothing is drawn.
            /// </summary>
            private DebugTarget mDebugTarget;

            private readonly Microsoft.Xna.Framework.Graphics.Effect mDebugQuadEffect;
            private readonly Microsoft.Xna.Framework.Graphics.EffectParameter mDebugQuadEffect_Param_ColorMap;

            #endregion

            #region methods

            internal SceneDebugRenderer(BELRAVEL.Content.Reading.AssetManager _assetManager) {
                this.mDebugQuadEffect = _assetManager.Load<Microsoft.Xna.Framework.Graphics.Effect>("BELRAVEL.Graphics.Content\\Effects\\Core\\DebugQuad", BELRAVEL.Content.Reading.AssetSession.Deferred);
                // Looked up once here so Draw can set the texture without a per-frame name lookup.
                this.mDebugQuadEffect_Param_ColorMap = this.mDebugQuadEffect.Parameters["mColorMap"];
            }

            public void Dispose() {
                this.mDebugQuadEffect.Dispose();
            }

            /// <summary>
            /// Reads input, then draws the selected target; returns true only when something was
            /// drawn.
            /// </summary>
            public bool Update(SceneRendererManager _renderer) {
                this.DebugGBufferInput();
                if (this.mDebugTarget != DebugTarget.None) {
                    this.Draw(_renderer);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Acts on the press edge only: the view advances when the combination goes from up to
            /// down, and the held flag clears once it is released.
            /// </summary>
            private void DebugGBufferInput() {
                Microsoft.Xna.Framework.Input.GamePadState gamePadState = Microsoft.Xna.Framework.Input.GamePad.GetState(Microsoft.Xna.Framework.PlayerIndex.One);
                Microsoft.Xna.Framework.Input.KeyboardState keyboardState = Microsoft.Xna.Framework.Input.Keyboard.GetState();
                // Left Alt plus R on the keyboard, or both shoulder buttons on player one's
                // gamepad.
                bool isButtonOrKeyDown = keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.R) || gamePadState.Buttons.RightShoulder == Microsoft.Xna.Framework.Input.ButtonState.Pressed && gamePadState.Buttons.LeftShoulder == Microsoft.Xna.Framework.Input.ButtonState.Pressed;
                if (this.mButtonOrKeyDown == false) {
                    if (isButtonOrKeyDown == true) {
                        // Steps through the enum in declaration order; from LightAccumulation the
                        // increment reaches Count and wraps to None.
                        ++this.mDebugTarget;
                        if (this.mDebugTarget == DebugTarget.Count) {
                            this.mDebugTarget = DebugTarget.None;
                        }
                        this.mButtonOrKeyDown = true;
                        return;
                    }
                } else if (this.mButtonOrKeyDown == true && isButtonOrKeyDown == false) {
                    this.mButtonOrKeyDown = false;
                }
            }

            /// <summary>
            /// Draws the chosen target stretched over a full-screen quad on the back buffer with
            /// blending and depth off.
            /// </summary>
            private void Draw(SceneRendererManager _renderer) {
                Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice = _renderer.mGraphicsDevice;
                graphicsDevice.SetRenderTarget(null);
                graphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
                graphicsDevice.DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState.None;
                if (this.mDebugTarget != DebugTarget.None) {
                    Microsoft.Xna.Framework.Graphics.Texture2D texture = null;
                    // Every value from LightMap to LightAccumulation has a case, and Count is
                    // never kept because the input step wraps it to None.
                    switch (this.mDebugTarget) {
                        case DebugTarget.LightMap:
                        texture = _renderer.mLightMapTarget;
                        break;
                        case DebugTarget.NormalGlossShadow:
                        texture = _renderer.mNormalGlossShadowTarget;
                        break;
                        case DebugTarget.DepthLayer:
                        texture = _renderer.mDepthLayerTarget;
                        break;
                        case DebugTarget.LightAccumulation:
                        texture = _renderer.mLightAccumulationTarget;
                        break;
                    }
                    Microsoft.Xna.Framework.Graphics.EffectTechnique technique = this.mDebugQuadEffect.Techniques[0];
                    this.mDebugQuadEffect.CurrentTechnique = technique;
                    this.mDebugQuadEffect_Param_ColorMap.SetValue(texture);
                    technique.Passes[0].Apply();
                    _renderer.mQuadRenderer.RenderFullScreen();
                }
            }

            #endregion

            /// <summary>
            /// Byte-sized view selector; Count is a sentinel one past the last real view, used to
            /// wrap the cycle.
            /// </summary>
            private enum DebugTarget : byte {
                None,
                LightMap,
                NormalGlossShadow,
                DepthLayer,
                LightAccumulation,
                Count
            }
        }
    }
}

namespace BELRAVEL.Graphics {
    /// <summary>
    /// Public fields only and no constructor, so every value is filled by the caller; being a
    /// struct, it is copied on assignment.
    /// </summary>
    public struct CameraRenderData {
        public Microsoft.Xna.Framework.Vector3 mPosition;
        public Microsoft.Xna.Framework.Matrix mViewMatrix;
        public Microsoft.Xna.Framework.Matrix mProjectionMatrix;
        public Microsoft.Xna.Framework.Matrix mViewProjectionMatrix;
        public Microsoft.Xna.Framework.Matrix mInverseProjectionMatrix;
        public Microsoft.Xna.Framework.Matrix mInverseViewProjectionMatrix;
        public float mFarClipZ;
        public float mInverseFarClipZ;
        public float mCascadedFrustumSplitDistance;
    }

    [System.FlagsAttribute]
    public enum RenderPass : byte {
        None = 0,
        GBuffer = 1,
        LightAccumulation = 2,
        MainOpaque = 4,
        MainTransparent = 8,
        /// <summary>
        /// These four names share values with the four passes above, so Enum methods cannot tell an
        /// alias from its pass.
        /// </summary>
        ZOrStencilOnly = GBuffer,
        LightTechiniqueOnly = LightAccumulation,
        MainTransparentOpaque = MainOpaque,
        MainTransparentOnly = MainTransparent
    }
}

namespace BELRAVEL.Graphics.Materials {
    /// <summary>
    /// Byte-sized choice between a variable and a texture as a material input.
    /// </summary>
    public enum MaterialInputType : byte {
        Variable,
        Texture
    }

    /// <summary>
    /// Receives a batch of materials keyed by string.
    /// </summary>
    public delegate void MaterialLibraryBatchCreatedCallback(System.Collections.Generic.Dictionary<string, Material> _materials);
}

namespace BELRAVEL.Graphics.PostProcess {
    /// <summary>
    /// Each value equals the sample count it names, so casting FiveSamples to int yields 5; the
    /// constructor uses FiveSamples for the shadow-map blur.
    /// </summary>
    internal enum SampleCount : byte {
        FiveSamples = 5,
        SevenSamples = 7,
        NineSamples = 9
    }
}
