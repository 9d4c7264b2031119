/*
 * Tests AssetManager against XNB files that the constructor writes into a fresh folder under the
 * application base directory. TestAssetReader turns each file into a TestAsset that records its
 * text and the thread that read it or ran its GL step. Batches load on the ThreadWorker's loading
 * thread only once they are flushed, and the tests call Synchronize on that worker before checking
 * results. Freeing a session defers disposal until DisposeFreedSessions, and the Immortal session
 * keeps its own instances.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

namespace Graphics.Tests
{
    public sealed class TestAsset : IDisposable
    {
        public string mText;
        public int mThreadId;
        public bool mIsDisposed;

        public void Dispose() { mIsDisposed = true; }
    }

    /// <summary>
    /// Reads a string; the text "gl" stands for a GPU resource, whose GL work MonoGame hands to
    /// its main thread and waits for.
    /// </summary>
    public sealed class TestAssetReader : ContentTypeReader<TestAsset>
    {
        /// <summary>
        /// Looked up by name through reflection; the main-thread test also sets this type's
        /// _mainThreadId field through it.
        /// </summary>
        internal static readonly Type sThreading = typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading");

        protected override TestAsset Read(ContentReader _input, TestAsset _existingInstance)
        {
            // mThreadId first holds the reading thread; for "gl" it is overwritten by whichever
            // thread runs glWork.
            var asset = new TestAsset { mText = _input.ReadString(), mThreadId = Environment.CurrentManagedThreadId };
            if (asset.mText == "gl")
            {
                Action glWork = () => asset.mThreadId = Environment.CurrentManagedThreadId;
                // Picks the static non-public overload taking one Action, and blocks this reader
                // until that action has run.
                sThreading.GetMethod("BlockOnUIThread", BindingFlags.Static | BindingFlags.NonPublic, new[] { typeof(Action) }).Invoke(null, new object[] { glWork });
            }
            return asset;
        }
    }

    public sealed class AssetManagerTests : IDisposable
    {
        // Relative to the application's base directory, as the game's content root is.
        private readonly string mRoot = "AssetTests" + Guid.NewGuid().ToString("N");
        private readonly ThreadWorker mWorker = new ThreadWorker(ProfileThreadType.LoadingThread);
        private readonly AssetManager mAssetManager;

        public AssetManagerTests()
        {
            mAssetManager = new AssetManager(mWorker, new GameServiceContainer()) { RootDirectory = mRoot };
            WriteFile("Models/A.xnb", "a");
            WriteFile("B.xnb", "b");
            WriteFile("GL.xnb", "gl");
        }

        // The worker is a background thread and is left to end with the process: a test that
        // fails while it waits for the main thread would otherwise hang in Dispose.
        public void Dispose()
        {
            // Recursive, so files that tests write later, such as Worlds/X.wld, go too.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, mRoot), true);
        }

        private void WriteFile(string _path, string _text)
        {
            string path = Path.Combine(AppContext.BaseDirectory, mRoot, _path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Only .xnb files get the header; other files hold just the length-prefixed
                // string, which is what OpenAsset hands back raw.
                if (_path.EndsWith(".xnb"))
                {
                    // XNB header, one reader, no shared resources, then the object with reader 1.
                    writer.Write("XNBd"u8);
                    writer.Write((byte)5);
                    writer.Write((byte)0);
                    writer.Write(0);
                    writer.Write7BitEncodedInt(1);
                    // The assembly-qualified name lets the content reader resolve TestAssetReader
                    // from this test assembly.
                    writer.Write(typeof(TestAssetReader).FullName + ", Graphics.Tests");
                    writer.Write(0);
                    writer.Write7BitEncodedInt(0);
                    // Index 1 selects the one reader listed above, since 0 would mark a null
                    // object.
                    writer.Write7BitEncodedInt(1);
                }
                writer.Write(_text);
            }
        }

        [Fact]
        public void BatchLoadsOnTheLoadingThreadOnceFlushed()
        {
            AssetSession session = mAssetManager.GetNewSession();
            var a = new ReferenceObject<TestAsset>(null);
            var b = new ReferenceObject<TestAsset>(null);
            var batch = new AssetRequestBatch(session);
            // A backslash path with a subfolder still resolves to Models/A.xnb, as the text check
            // below shows.
            batch.AddItem(a, "Models\\A");
            batch.AddItem(b, "B");
            mAssetManager.AddRequestBatch(batch);
            mWorker.Synchronize();
            // Adding a batch alone starts no load, even after the worker has caught up.
            Assert.False(batch.IsLoaded());

            mAssetManager.FlushRequestBatches(session);
            mWorker.Synchronize();

            Assert.True(batch.IsLoaded());
            Assert.False(mAssetManager.IsLoadingActive());
            Assert.Equal("a", a.mValue.mText);
            Assert.Equal("b", b.mValue.mText);
            // The asset was read off the test's thread.
            Assert.NotEqual(Environment.CurrentManagedThreadId, a.mValue.mThreadId);
        }

        [Fact]
        public void FreeingASessionDisposesItsAssetsButNotImmortalOnes()
        {
            AssetSession session = mAssetManager.GetNewSession();
            TestAsset mortal = mAssetManager.Load<TestAsset>("Models\\A", session);
            TestAsset immortal = mAssetManager.Load<TestAsset>("Models\\A", AssetSession.Immortal);
            // Within one session, either separator yields the cached instance, while the Immortal
            // load gave a separate one.
            Assert.Same(mortal, mAssetManager.Load<TestAsset>("Models/A", session));
            Assert.NotSame(mortal, immortal);

            mAssetManager.FreeSession(session);
            // FreeSession only marks the session; disposal waits for DisposeFreedSessions.
            Assert.False(mortal.mIsDisposed);
            mAssetManager.DisposeFreedSessions();

            Assert.True(mortal.mIsDisposed);
            Assert.False(immortal.mIsDisposed);
        }

        [Fact]
        public void OpenAssetReadsARawFileByBackslashPath()
        {
            WriteFile("Worlds/X.wld", "world");
            // OpenAsset gives the raw file with no XNB parsing, so ReadString reads back exactly
            // what WriteFile wrote.
            using (var reader = new BinaryReader(mAssetManager.OpenAsset("Worlds\\X.wld")))
                Assert.Equal("world", reader.ReadString());
        }

        [Fact]
        public void MainThreadPollingRunsTheGLWorkTheLoadingThreadWaitsFor()
        {
            // This thread plays MonoGame's main thread, as LoadContent does when MainState waits
            // for the loading screen.
            TestAssetReader.sThreading.GetField("_mainThreadId", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Environment.CurrentManagedThreadId);
            var gl = new ReferenceObject<TestAsset>(null);
            var batch = new AssetRequestBatch(AssetSession.Immortal);
            batch.AddItem(gl, "GL");
            mAssetManager.AddRequestBatch(batch);
            mAssetManager.FlushRequestBatches(AssetSession.Immortal);

            Stopwatch watch = Stopwatch.StartNew();
            // The loading thread blocks until the GL action runs on this thread, and this loop
            // only calls IsLoaded. The 10-second limit turns a deadlock into a failed assertion.
            while (!batch.IsLoaded())
                Assert.True(watch.ElapsedMilliseconds < 10000, "the loading thread waits for the main thread");
            // Equal ids show the GL action ran on the thread standing in for MonoGame's main
            // thread.
            Assert.Equal(Environment.CurrentManagedThreadId, gl.mValue.mThreadId);
        }
    }
}
