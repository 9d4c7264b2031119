/*
 * Loads the placeholder content through an AssetManager and checks what each reader produced:
 * models, effects, skeletal animation data, sprite animation data and XACT audio. Only the first
 * test needs a graphics device, which it gets by running one frame of a bare game; the animation
 * tests pass an empty service container instead. That first test also draws one mesh part with the
 * Flat effect into an off-screen target, copies the target to the back buffer with Final and reads
 * pixels back. The audio test drives the engine by hand, calling Update in a loop while a looping
 * cue plays.
 */
using System;
using System.Linq;
using System.Threading;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Content.Tests
{
    /// <summary>
    /// The placeholder content written by ContentBuilder after build, loaded through the project's
    /// AssetManager and readers. Needs a display (xvfb-run -a) and ALSOFT_DRIVERS=null.
    /// </summary>
    public sealed class ContentTests
    {
        private sealed class DeviceGame : Game
        {
            /// <summary>
            /// Constructing a GraphicsDeviceManager registers it with the game; the device itself
            /// only exists after the game has been initialised, which RunOneFrame does.
            /// </summary>
            public DeviceGame() { new GraphicsDeviceManager(this); }
        }

        private static AssetManager NewAssetManager(IServiceProvider _services)
        {
            // Each call builds a fresh manager with its own loading-thread worker, so tests share
            // no loaded assets.
            return new AssetManager(new ThreadWorker(ProfileThreadType.LoadingThread), _services);
        }

        [Fact]
        public void ModelsAndEffectsDrawAFlatColour()
        {
            using (var game = new DeviceGame())
            {
                // One frame initialises the game and creates GraphicsDevice, which model and
                // effect loading need.
                game.RunOneFrame();
                AssetManager assets = NewAssetManager(game.Services);
                BELRAVELModel aiden = assets.Load<BELRAVELModel>(@"Game.Content\Models\Aiden", AssetSession.Core);
                Assert.Equal(new[] { "Aiden", "Glow" }, aiden.mMeshPartNames);
                // Two part names and two mesh parts in total, so each name matches one part.
                Assert.Equal(2, aiden.mModel.Meshes.Sum(m => m.MeshParts.Count));
                // The collision polygon is a 0.8 by 1.8 box centred on the origin; the sphere
                // below is loaded with an empty one.
                Assert.Equal(new[] { new Vector2(-0.4f, -0.9f), new Vector2(0.4f, -0.9f), new Vector2(0.4f, 0.9f), new Vector2(-0.4f, 0.9f) }, aiden.mCollisionPolygon);
                Assert.Empty(assets.Load<BELRAVELModel>(@"Game.Content\Models\Sphere", AssetSession.Core).mCollisionPolygon);

                Effect light = assets.Load<Effect>(@"BELRAVEL.Graphics.Content\Effects\Core\DirectionalLight", AssetSession.Core);
                Assert.Equal(new[] { "ShadowMap", "NoShadowMap" }, light.Techniques.Select(t => t.Name));
                Assert.Equal(3, light.Parameters["mLightColor"].ColumnCount);
                // The blur weights are one array parameter of seven elements.
                Assert.Equal(7, assets.Load<Effect>(@"BELRAVEL.Graphics.Content\Effects\Core\GaussianBlur", AssetSession.Core).Parameters["mSampleWeights"].Elements.Count);

                // The Flat material effect draws the model in mColor; Final copies the target to the back buffer.
                Effect flat = assets.Load<Effect>(@"Game.Content\Effects\Flat", AssetSession.Core);
                Effect final = assets.Load<Effect>(@"BELRAVEL.Graphics.Content\Effects\Core\Final", AssetSession.Core);
                GraphicsDevice device = game.GraphicsDevice;
                // The mesh is drawn into this target first; clearing it to black means any pixel
                // the mesh misses stays black.
                var target = new RenderTarget2D(device, 64, 64, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                // Camera 3 units out on +Z looking at the origin, field of view 1 radian, aspect
                // 1, near 0.1, far 10.
                flat.Parameters["mWorldViewProjection"].SetValue(Matrix.CreateLookAt(new Vector3(0, 0, 3), Vector3.Zero, Vector3.Up) * Matrix.CreatePerspectiveFieldOfView(1, 1, 0.1f, 10));
                flat.Parameters["mColor"].SetValue(new Vector4(1, 0, 0, 1));
                flat.Techniques["Flat"].Passes[0].Apply();
                // Only the first part is drawn, using its own vertex offset, start index and
                // primitive count.
                ModelMeshPart part = aiden.mModel.Meshes[0].MeshParts[0];
                device.SetVertexBuffer(part.VertexBuffer, part.VertexOffset);
                device.Indices = part.IndexBuffer;
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                device.SetRenderTarget(null);
                // The back buffer is cleared to blue so a copy that failed to draw would show
                // blue, not black.
                device.Clear(Color.Blue);
                final.Parameters["mColorMap"].SetValue(target);
                final.Techniques[0].Passes[0].Apply();
                // A full-screen quad in clip space; texture coordinates run from (0,0) at the top
                // left to (1,1) at the bottom right, so the target is copied upright.
                VertexPositionTexture[] quad =
                {
                    new VertexPositionTexture(new Vector3(-1, 1, 1), Vector2.Zero), new VertexPositionTexture(new Vector3(1, 1, 1), Vector2.UnitX),
                    new VertexPositionTexture(new Vector3(-1, -1, 1), Vector2.UnitY), new VertexPositionTexture(new Vector3(1, -1, 1), Vector2.One),
                };
                device.DrawUserPrimitives(PrimitiveType.TriangleStrip, quad, 0, 2);
                var pixels = new Color[device.PresentationParameters.BackBufferWidth * device.PresentationParameters.BackBufferHeight];
                device.GetBackBufferData(pixels);
                int width = device.PresentationParameters.BackBufferWidth;
                // Part 0 is the lower slab of the body: below the centre of the screen.
                Assert.Equal(Color.Red, pixels[pixels.Length * 3 / 5 / width * width + width / 2]);
                // Index 0 is the top-left pixel, which the mesh does not cover, so the target's
                // black clear shows through the copy.
                Assert.Equal(Color.Black, pixels[0]);
            }
        }

        [Fact]
        public void UniversalAnimationHoldsEveryClip()
        {
            // No device is needed for animation data, so an empty service container is enough.
            AnimationData animation = NewAssetManager(new GameServiceContainer()).Load<AnimationData>(@"Game.Content\Animations\Universal", AssetSession.Core);
            Assert.Equal("Celebrate", animation.mClipNames[18]);
            // GetClipIndex looks the clip up by name and returns its position in the clip list.
            Assert.Equal(33, animation.GetClipIndex("Smash"));
            // Each key frame has exactly one transform, so the two arrays must have equal length.
            Assert.All(animation.mClips, c => Assert.True(c.mDuration > 0 && c.mKeyframes.Length == c.mTransforms.Length));
            Assert.Equal(2, animation.mBindPose.Length);
            // Key frames sorted by time; segment n starts at the first key frame at or after n 60 Hz samples.
            AnimationClip idle = animation.mClips[0];
            // Two key frames per time, one for each bone. Times are in milliseconds, so 60 Hz
            // sample 30 falls at 500.
            Assert.Equal(new[] { 0f, 0f, 500f, 500f, 1000f, 1000f }, idle.mKeyframes.Select(k => k.mTime));
            // Sample 30 is at 500 ms, and the first key at or after it is index 2. Sample 31 is at
            // about 516.7 ms, so its segment starts at index 4, the first key at 1000.
            Assert.Equal(2, idle.mSegmentIndices[30]);
            Assert.Equal(4, idle.mSegmentIndices[31]);
            // Index 3 is the second bone's key at 500 ms.
            Assert.Equal(0.1f, idle.mTransforms[3].mTranslation.Y);
        }

        [Fact]
        public void SpriteClipsPlayForward()
        {
            SpriteAnimationData sprites = NewAssetManager(new GameServiceContainer()).Load<SpriteAnimationData>(@"Game.Content\SpriteAnimations\SpriteEffects", AssetSession.Core);
            Assert.Equal(15, sprites.mClips.Count);
            // For every clip, its second frame comes later than its first, and its first frame's
            // sheet sample is an index into the sprite sheet's samples.
            Assert.All(sprites.mClips.Values, c => Assert.True(c.mDuration > 0 && c.mFrames[1].mTime > c.mFrames[0].mTime && c.mFrames[0].mSheetSample < sprites.mSpriteSheetSamples.Length));
            Assert.Equal(new Vector4(1, 0.2f, 0.2f, 1), sprites.mClips["SparkRed"].mFrames[0].mColor);
        }

        [Fact]
        public void MusicCueLoopsAndEffectCuePlays()
        {
            using (var engine = new AudioEngine(@"Game.Content\Audio\Project.xgs"))
            using (var effects = new SoundBank(engine, @"Game.Content\Audio\Effects.xsb"))
            using (var music = new SoundBank(engine, @"Game.Content\Audio\Music.xsb"))
            using (var streamed = new WaveBank(engine, @"Game.Content\Audio\Music.xwb", 0, 16))
            using (var common = new WaveBank(engine, @"Game.Content\Audio\Common.xwb"))
            {
                engine.GetCategory("Music").SetVolume(0.3f);
                // PlayCue plays and forgets the cue; GetCue returns a handle, so the music cue's
                // state can be checked later.
                effects.PlayCue("MenuConfirm");
                Cue cue = music.GetCue("LevelRace");
                cue.Play();
                // The silent wave lasts 0.1 s; a looping cue is still playing well after that.
                for (int i = 0; i < 20; i++) { engine.Update(); Thread.Sleep(20); }
                Assert.True(cue.IsPlaying);
            }
        }
    }
}
