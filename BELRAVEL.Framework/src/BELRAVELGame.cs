using System;
using System.Threading;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Input;
using BELRAVEL.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BELRAVEL.Framework
{
    /// <summary>
    /// Game host that owns the worker threads and registers the asset, renderer, input and profiler
    /// singletons; each frame it hands the client's GameUpdate to a background worker.
    /// </summary>
    public class BELRAVELGame : Game
    {
        /// <summary>
        /// Invoked once from LoadContent; its result must not be null, since Update calls into it
        /// every frame.
        /// </summary>
        private readonly CreateGameUpdateCallback mCreateGameUpdateCallback;
        private readonly string[] mArguments;
        private readonly BELRAVELSettings mBELRAVELSettings;

        // threading
        private readonly ThreadWorker mLoadingThreadWorker;
        private readonly ThreadWorker mGameUpdateThreadWorker;
        /// <summary>
        /// Passed to the client's GameUpdate rather than run here, so the update can split its own
        /// work across a second thread.
        /// </summary>
        private readonly ThreadWorker mGameUpdateThreadCoworker;

        private GameUpdate mGameUpdate;

        public BELRAVELGame(CreateGameUpdateCallback _createGameUpdateCallback, BELRAVELSettings _settings, string _contentRootDirectory,
            string[] _arguments)
        {
            mBELRAVELSettings = _settings;
            mCreateGameUpdateCallback = _createGameUpdateCallback;
            mArguments = _arguments;
            // Variable time step, so the elapsed time passed through SetGameTime differs from
            // frame to frame.
            IsFixedTimeStep = false;

            // threading setup
            mLoadingThreadWorker = new ThreadWorker(ProfileThreadType.LoadingThread);
            mGameUpdateThreadWorker = new ThreadWorker(ProfileThreadType.GameUpdateThread);
            mGameUpdateThreadCoworker = new ThreadWorker(ProfileThreadType.GameUpdateCoworkerThread);

            // set up asset manager
            AssetManager assetManager = new AssetManager(mLoadingThreadWorker, Services)
            {
                RootDirectory = _contentRootDirectory
            };
            // Registered before base.Initialize, so content loading that starts during
            // initialization can already find it.
            Singleton<AssetManager>.SetInstance(assetManager);

            var graphicsDeviceManager = new GraphicsDeviceManager(this);
            // Eight stencil bits come with the 24-bit depth buffer here.
            graphicsDeviceManager.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            graphicsDeviceManager.PreferredBackBufferWidth = _settings.mBackBufferWidth;
            graphicsDeviceManager.PreferredBackBufferHeight = _settings.mBackBufferHeight;
            graphicsDeviceManager.SynchronizeWithVerticalRetrace = _settings.mEnableVsync;
            graphicsDeviceManager.PreferMultiSampling = false; // we did multisampling manually

            // call this event when SetMode is called
            graphicsDeviceManager.DeviceCreated += DeviceCreated;

            // NB : in low level mode, we don't need it, but it will be cleaner without GamerService
            Components.Add(new GamerServicesComponent(this));
            IsMouseVisible = true;
        }

        /// <summary>
        /// Runs on every device creation; a recreated device replaces the registered
        /// SceneRendererManager.
        /// </summary>
        private void DeviceCreated(object sender, EventArgs e)
        {
            // graphics core
            SceneRendererManager sceneRendererManager = new SceneRendererManager(
                GraphicsDevice,
                Singleton<AssetManager>.GetInstance(),
                mBELRAVELSettings.mLightMapSize,
                mBELRAVELSettings.mWorkBufferWidth,
                mBELRAVELSettings.mWorkBufferHeight);
            Singleton<SceneRendererManager>.SetInstance(sceneRendererManager);
        }

        protected override void Initialize()
        {
            // input manager reads input data from XNA
            InputManager inputManager = new InputManager();
            // Registered before base.Initialize, which leads on to LoadContent and so to the
            // client's game update.
            Singleton<InputManager>.SetInstance(inputManager);

            // this has to be at the end since it forces XNA to load the base content (?)
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // Copied to a local so the profiler and the callback get the same device.
            GraphicsDevice graphicsDevice = GraphicsDevice;

            // profiling time keeping support
            Singleton<Profiler>.SetInstance(new Profiler(graphicsDevice));

            // this calls the client application's callback to create the main game update for the game to set the ball in motion
            mGameUpdate = mCreateGameUpdateCallback(this, graphicsDevice, mGameUpdateThreadCoworker, mArguments);
        }

        protected override void Dispose(bool _disposing)
        {
            if (_disposing)
            {
                // Workers are disposed first so no background task is still running the game
                // update while it is disposed below.
                mLoadingThreadWorker.Dispose();
                mGameUpdateThreadCoworker.Dispose();
                mGameUpdateThreadWorker.Dispose();

                // Null if disposal happens before LoadContent ran.
                if (mGameUpdate != null)
                    mGameUpdate.Dispose();

                Profiler profilerInstance = Singleton<Profiler>.GetInstance();
                if (profilerInstance != null)
                    profilerInstance.Dispose();

                AssetManager assetManager = Singleton<AssetManager>.GetInstance();
                // Unlike the profiler, the asset manager is not null-checked; it is always
                // registered in the constructor.
                assetManager.Unload();
            }

            base.Dispose(_disposing);
        }

        /// <summary>
        /// Each frame waits for the previous background update, then swaps render buffers and
        /// queues the next update, so update and rendering never touch the same buffer.
        /// </summary>
        protected override void Update(GameTime _gameTime)
        {
            // synchronize with background threads :
            // -render thread which may be reading from game update's buffers
            mGameUpdateThreadWorker.Synchronize();
            // Sessions the update freed were still drawn by the last Draw; only now are they unused.
            Singleton<AssetManager>.GetInstance().DisposeFreedSessions();

            // the player decided to exit the game, so don't update
            if (mGameUpdate.ShouldExit())
            {
                // Return straight away so no new update task is queued once exit has been
                // requested.
                Exit();
                return;
            }

            // input processing
            InputManager inputManager = Singleton<InputManager>.GetInstance();
            inputManager.Update(_gameTime);

            // graphics render buffer swap
            SceneRendererManager sceneRendererManager = Singleton<SceneRendererManager>.GetInstance();
            // Must follow Synchronize: swapping while the worker still writes the buffers would
            // tear the frame data.
            sceneRendererManager.FlipBuffers();

            // kick off updates to be done in background
            mGameUpdate.SetGameTime(_gameTime);
            // SetGameTime must come before queueing, since the worker reads the time when it runs.
            mGameUpdateThreadWorker.EnqueueTask(mGameUpdate);

            base.Update(_gameTime);
        }

        protected override void Draw(GameTime _gameTime)
        {
            Profiler profilerInstance = Singleton<Profiler>.GetInstance();
            using (profilerInstance.OpenTag(ProfileThreadType.RenderThread, "Draw"))
            {
                // render the background, this does nothing if there are no background
                SceneRendererManager sceneRendererManager = Singleton<SceneRendererManager>.GetInstance();
                sceneRendererManager.Render();
            }

            AssetManager assetManager = Singleton<AssetManager>.GetInstance();
            if (assetManager.IsLoadingActive())
            {
                // While loading is active, about one 60 Hz frame is yielded so the loading thread
                // gets CPU time.
                Thread.Sleep(16);
            }
        }
    }
}
