/*
 * Top-level game update: the constructor builds the sound manager, a fully preloaded
 * loading-screen world, save data and the level library. It then picks the first child state,
 * either a named level from the command line or the intro logo. Each Execute pumps the audio
 * engine and, unless the loading screen is Off, animates the loading world. It then updates the
 * child state with the frame time in milliseconds and sets mExit once the child has become a
 * MainExitState. Child states reach shared services through the public fields, and the public
 * SetLoadingScreenState switches the loading screen's look.
 */
using System;
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Graphics;
using Game.LevelSelect;
using Game.Level;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
    internal sealed class MainState : GameUpdate
    {
        public const float GameplayFixedDelta = 5f;

        public readonly SoundManager mSoundManager;
        public readonly LevelLibrary mLevelLibrary;
        public readonly PersistentData mPersistentData;
        /// <summary>
        /// Loaded synchronously in the constructor under the immortal asset session;
        /// SetLoadingScreenState and Execute both read it.
        /// </summary>
        private readonly World mLoadingScreen;

        /// <summary>
        /// Assigned in exactly one of two places during construction: ProcessCommandLineArguments
        /// when a level name is given, otherwise the constructor's intro fallback.
        /// </summary>
        private ChildGameState<MainState> mChildState;
        /// <summary>
        /// While this is Off, Execute skips updating the loading-screen world.
        /// </summary>
        private LoadingScreenState mLoadingScreenState;

        private MainState(GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker, string[] _arguments)
            : base(_graphicsDevice, _threadCoworker)
        {
            mSoundManager = new SoundManager();

            // Returns only after every asset of the loading world has arrived, so the loading
            // screen can be shown later without waiting.
            mLoadingScreen = LoadLoadingScreen(_graphicsDevice, _threadCoworker);
            
            mPersistentData = new PersistentData();

            mLoadingScreenState = LoadingScreenState.Off;

            // The library must exist before argument processing, because
            // ProcessCommandLineArguments searches it for the requested level.
            using (var levelLibraryStream = Singleton<AssetManager>.GetInstance().OpenAsset(@"Game.Content\Worlds\LevelLibrary.xml"))
            {
                mLevelLibrary = LevelLibrary.LoadFromXml(levelLibraryStream);
            }

            // Process command line arguments.
            if (!ProcessCommandLineArguments(_arguments, mLevelLibrary))
            {
                // Reached only when no levelName argument was supplied.
                mChildState = new ChildGameState<MainState>(new IntroLogoState(this));
            }
        }

        public static MainState CreateInstance(BELRAVELGame _game, GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker, string[] _arguments)
        {
            return new MainState(_graphicsDevice, _threadCoworker, _arguments);
        }

        /// <summary>
        /// Looks up the "Herby_0" model's animation and the "PressA" model by their world keys; a
        /// missing key makes the dictionary indexer throw. Done keeps the bloom threshold that
        /// Loading set, and only Off restores 0.4.
        /// </summary>
        public void SetLoadingScreenState(LoadingScreenState _state)
        {
            Dictionary<string, WorldStaticModel> staticModels = mLoadingScreen.mWorldStaticModels;
            Animation herbyAnimation = staticModels["Herby_0"].mAnimation;
            var textModel = staticModels["PressA"].mStaticModel;
            var sceneRendererManager = Singleton<SceneRendererManager>.GetInstance();

            if (_state == LoadingScreenState.Loading)
            {
                herbyAnimation.PlayClip("Walk", true);

                // Loading hides the PressA model; Done shows it again through the opaque renderer.
                textModel.mRenderOptions = RenderOptions.Disabled;
                sceneRendererManager.SetBloomThreshold(1f);
            }
            else if (_state == LoadingScreenState.Done)
            {
                herbyAnimation.PlayClip("Flee", true);

                textModel.mRenderOptions = RenderOptions.RenderToOpaqueRenderer;
            }
            else if (_state == LoadingScreenState.Off)
            {
                sceneRendererManager.SetBloomThreshold(0.4f);
            }

            // Stored last; Execute reads it to decide whether the loading world is animated.
            mLoadingScreenState = _state;
        }

        public override void Execute()
        {
            using (var profileTag = Singleton<Profiler>.GetInstance().OpenTag("MainUpdate"))
            {
                mSoundManager.mAudioEngine.Update();

                // Frame time in milliseconds; the child state receives this same unit.
                var elapsedGameTime = (float)mGameTime.ElapsedGameTime.TotalMilliseconds;

                if (mLoadingScreenState != LoadingScreenState.Off)
                {
                    float loadingElapsedGameTime;
                    // A frame longer than 100 ms advances the loading animation by 0 instead. For
                    // example, 250 ms becomes 0, while 16 ms passes through unchanged.
                    if (elapsedGameTime > 100f)
                    {
                        loadingElapsedGameTime = 0f;
                    }
                    else
                    {
                        loadingElapsedGameTime = elapsedGameTime;
                    }

                    // The loading world is only animated, never physically simulated.
                    mLoadingScreen.mDynamicsScene.NoSimulationUpdate();
                    mLoadingScreen.mGraphicsScene.Update(ref loadingElapsedGameTime);
                }

                // The child gets the unclamped frame time, after the loading-screen update has
                // run.
                mChildState.Update(ref elapsedGameTime);

                // Recomputed every frame from the current child state.
                mExit = mChildState.mCurrentState is MainExitState;
            }
        }

        protected override void Dispose(bool _disposing)
        {
            if (_disposing)
            {
                // Child states are torn down before the sound manager, because OutroStoryState's
                // Dispose stops a music-bank cue and needs the audio objects still alive.
                mChildState.Dispose();

                mSoundManager.Dispose();
            }
        }

        /// <summary>
        /// Loads the loading-screen world in the immortal session and spins on PollLoading until
        /// nothing is pending. It returns a fully loaded world with rendering enabled and a fixed
        /// camera at (0, 0, 18) with identity orientation.
        /// </summary>
        private static World LoadLoadingScreen(GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker)
        {
            WorldDefinition worldDefinition;
            AssetManager assetManager = Singleton<AssetManager>.GetInstance();
            using (var stream = assetManager.OpenAsset(@"Game.Content\Worlds\Loading.wld"))
            {
                worldDefinition = WorldDefinition.LoadFromXml(stream);
            }

            var world = new World(
                _graphicsDevice, _threadCoworker, AssetSession.Immortal,
                ref worldDefinition.mGraphicsSceneParams,
                ref worldDefinition.mDynamicsSceneParams,
                ref worldDefinition.mSpacePartitionParams);

            World.CreateAssetRequestsFromDefinition(
                world,
                worldDefinition);

            // Sends the queued requests for the immortal session; the loop below waits for them.
            assetManager.FlushRequestBatches(AssetSession.Immortal);

            // The do-while polls at least once before checking IsLoading.
            do
            {
                world.PollLoading();
            } while (world.IsLoading());

            GraphicsScene graphicsScene = world.mGraphicsScene;
            graphicsScene.mRenderEnabled = true;
            var cameraPosition = new Vector3(0f, 0f, 18f);
            Quaternion cameraOrientation = Quaternion.Identity;
            graphicsScene.mCamera = new FixedCamera(ref cameraPosition, ref cameraOrientation);

            return world;
        }

        /// <summary>
        /// Scans arguments of the form key=value. The recognised keys are levelName and
        /// replayInput; other keys are ignored, and a repeated key keeps its last value. For
        /// example, "levelName=L1 replayInput=r" starts LevelState for L1 directly and returns
        /// true. Without a level name the method returns false and leaves mChildState unset.
        /// </summary>
        private bool ProcessCommandLineArguments(string[] _arguments, LevelLibrary _levelLibrary)
        {
            string levelName = null;
            string replayInput = null;
            for (int i = 0; i < _arguments.Length; ++i)
            {
                string argument = _arguments[i];
                string[] separatedArgument = argument.Split('=');

                // Key comparison is ordinal and case-sensitive, so "LevelName=L1" is ignored.
                if (separatedArgument[0].Equals("levelName"))
                {
                    levelName = separatedArgument[1];
                }
                if (separatedArgument[0].Equals("replayInput"))
                {
                    replayInput = separatedArgument[1];
                }
            }

            // replayInput alone, without levelName, has no effect.
            if (levelName != null)
            {
                LevelInfo levelToLoad = null;
                // Level names must match exactly; if names repeat, the first match wins.
                foreach (LevelInfo info in _levelLibrary.mLevelInfo)
                {
                    if (levelName.Equals(info.mName))
                    {
                        levelToLoad = info;
                        break;
                    }
                }
                // An unknown level name makes the MainState constructor fail with
                // ArgumentException instead of falling back to the intro.
                if (levelToLoad == null)
                {
                    string exceptionString = "Could not find level named \"" + levelName + "\".";
                    throw new ArgumentException(exceptionString);
                }

                // replayInput is null here when no such argument was given.
                mChildState = new ChildGameState<MainState>(new LevelState(this, levelToLoad, 0, replayInput));
                return true;
            }
            return false;
        }
    }
}
