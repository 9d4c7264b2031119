/*
 * Drives level loading in two phases. Activate resets every manager, queues their assets into one
 * batch, asks each world layer for its asset requests and flushes them all. Update then polls
 * until both the worlds and the batch are loaded, runs each after-load initialiser, enables
 * rendering, sets one fixed step on the scenes and managers, and picks the next state. A waiting
 * load goes to LevelLoadedState; otherwise playback goes to a delayed replay, a ghost race starts
 * at once, and any other level starts after a delay.
 */
using System;
using System.Collections.Generic;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.NPCs;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework;

namespace Game.Level
{
    sealed internal class LevelLoadingState
        : GameState<LevelState>
    {
        /// <summary>
        /// True when a key press must follow loading; false for restarts, where play begins without
        /// waiting.
        /// </summary>
        private readonly bool mWaitForInput;
        /// <summary>
        /// Holds the manager and processor assets that live outside the world files; Update checks
        /// it alongside world loading.
        /// </summary>
        private readonly AssetRequestBatch mNonWorldAssetBatch;

        // ------------------------------------------------------------------
        public LevelLoadingState(LevelState _parent, bool _waitForInput)
            : base(_parent)
        {
            mWaitForInput = _waitForInput;
            mNonWorldAssetBatch = new AssetRequestBatch(_parent.mAssetSession);
        }
        
        // ------------------------------------------------------------------
        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            LevelState parent = mParent;
            GameplayContext gameplayContext = parent.mGameplayContext;
            // Both conditions must be clear: world layers may still be streaming even after the
            // non-world batch has finished, and the reverse.
            if (gameplayContext.AreWorldsLoading() || !mNonWorldAssetBatch.IsLoaded())
            {
                // Polling advances world loading each frame; nothing below may run until both
                // conditions pass.
                gameplayContext.PollWorldLoading();
                return this; // we are not done yet
            }

            // The HUD manager needs the loaded HUD world, and the world processor runs after the
            // prop manager, so these after-load calls keep this order.
            World hudWorld = gameplayContext.GetWorld("HUD");

            HUDManager hudManager = gameplayContext.GetManager<HUDManager>();
            hudManager.InitializeAfterLoad(hudWorld);
            gameplayContext.GetManager<PropManager>().InitializeAfterLoad();
            parent.mWorldProcessor.ProcessAfterLoad();
            gameplayContext.Input.InitializeAfterLoad();

            World mainWorld = gameplayContext.GetWorld("Main");
            World backgroundWorld = gameplayContext.GetWorld("Background");
            // Each of the five worlds gets an empty scene pushed before rendering is switched on;
            // only HUD, Main and Background are enabled here, so the two menus stay hidden.
            hudWorld.mGraphicsScene.PushEmptyScene();
            mainWorld.mGraphicsScene.PushEmptyScene();
            backgroundWorld.mGraphicsScene.PushEmptyScene();
            gameplayContext.GetWorld("PauseMenu").mGraphicsScene.PushEmptyScene();
            gameplayContext.GetWorld("WinMenu").mGraphicsScene.PushEmptyScene();

            // safe to start simulating/rendering...
            hudWorld.mGraphicsScene.mRenderEnabled = true;
            mainWorld.mGraphicsScene.mRenderEnabled = true;
            backgroundWorld.mGraphicsScene.mRenderEnabled = true;
            
            // Fixed physics step of 5 time units, the same step LevelRunningState's accumulator
            // uses.
            Single timeStep = MainState.GameplayFixedDelta;
            // Every dynamics scene and the three simulating managers share one step value, so
            // physics and gameplay logic advance in lockstep.
            mainWorld.mDynamicsScene.SetFixedDeltaTime(ref timeStep);
            backgroundWorld.mDynamicsScene.SetFixedDeltaTime(ref timeStep);
            hudWorld.mDynamicsScene.SetFixedDeltaTime(ref timeStep);

            gameplayContext.GetManager<PlayerManager>().SetFixedDeltaTime(ref timeStep);
            gameplayContext.GetManager<NPCManager>().SetFixedDeltaTime(ref timeStep);
            gameplayContext.GetManager<PropManager>().SetFixedDeltaTime(ref timeStep);

            // Only Main is prepared here; LevelRunningState prepares it again before every fixed
            // step.
            mainWorld.mDynamicsScene.PrepareSimulation();
            
            // Passing true forces a full garbage collection now, while the loading screen can
            // still cover the pause.
            GC.GetTotalMemory(forceFullCollection: true);
            if (mWaitForInput)
            {
                return new LevelLoadedState(parent);
            }

            // Every branch past here hides the loading screen itself, since LevelLoadedState is
            // not used.
            parent.mParent.SetLoadingScreenState(LoadingScreenState.Off);
            if (gameplayContext.Input.mIsPlaybackActive)
            {
                // Playback is set by LevelRunningState after a win, so the reload that follows the
                // celebration ends up here in a replay instead of normal play.
                return new LevelDelayState(parent, new LevelReplayState(parent), 100.0f, LevelDelayOptions.None);
            }

            if (parent.mLevelInfo.mType == LevelType.RaceGhost)
            {
                // no delay in replaying ghosts
                return new LevelRunningState(parent);
            }
            else
            {
                // Normal levels get a 100 unit delay before running.
                return new LevelDelayState(parent, new LevelRunningState(parent), 100.0f, LevelDelayOptions.None);
            }
        }

        // ------------------------------------------------------------------
        public override void Activate()
        {
            // Also entered again on restart, so every manager is reset before new assets are
            // requested.
            LevelState parent = mParent;
            GameplayContext gameplayContext = parent.mGameplayContext;

            // --- reset managers
            gameplayContext.Vibration.Reset();

            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
            playerManager.Reset();
            NPCManager npcManager = gameplayContext.GetManager<NPCManager>();
            npcManager.Reset();
            PropManager propManager = gameplayContext.GetManager<PropManager>();
            propManager.Reset();
            gameplayContext.GetManager<ProjectileManager>().Reset();
            gameplayContext.GetManager<TrinketManager>().Reset();
            gameplayContext.GetManager<SpriteEffectManager>().Reset();
            gameplayContext.GetManager<ExplosionEffectManager>().Reset();
            gameplayContext.GetManager<LightEffectManager>().Reset();

            // --- queue asset loads
            List<String> materialLibraryUrls = new List<String>();
            // Managers and the world processor all add to the same batch, which is handed to the
            // asset manager once filled.
            AssetRequestBatch nonWorldBatch = mNonWorldAssetBatch;
            playerManager.RequestAssets(nonWorldBatch);
            npcManager.RequestAssets(nonWorldBatch);
            propManager.RequestAssets(nonWorldBatch);
            // The sprite effect manager also fills materialLibraryUrls; that list is passed only
            // to the Main layer below, so this call must come before Main's requests.
            gameplayContext.GetManager<SpriteEffectManager>().RequestAssets(nonWorldBatch, materialLibraryUrls);
            gameplayContext.GetManager<LightEffectManager>().RequestAssets(nonWorldBatch);
            gameplayContext.GetManager<ProjectileManager>().RequestAssets(nonWorldBatch);
            parent.mWorldProcessor.RequestAssets(nonWorldBatch);
            BELRAVEL.Singleton<AssetManager>.GetInstance().AddRequestBatch(nonWorldBatch);

            // The other layers get null instead of a material list.
            gameplayContext.GetWorldLayer("HUD").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("Main").CreateAssetRequests(materialLibraryUrls);
            gameplayContext.GetWorldLayer("Background").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("PauseMenu").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("WinMenu").CreateAssetRequests(null);

            // Flushing runs after every batch and layer request is queued, under this level's
            // asset session.
            BELRAVEL.Singleton<AssetManager>.GetInstance().FlushRequestBatches(parent.mAssetSession);
            // The loading screen turns on here and is turned off by Update or by LevelLoadedState.
            parent.mParent.SetLoadingScreenState(LoadingScreenState.Loading);
        }
    }
}
