/*
 * Waits until every world layer and a separate batch of manager assets have loaded, then sets up
 * the level select scenes and picks the next state. Activate resets the managers and collects
 * their requests into the batch. It has each world layer create its own requests, with only Main
 * also given the material library URLs from the sprite effect manager, then flushes everything
 * through the parent's asset session and shows the loading screen. Update polls each frame until
 * both kinds of loading are done, then configures the worlds, hides the loading screen and moves
 * on.
 */
using System;
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Gameplay.Props;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectLoadingState : GameState<LevelSelectState>
    {
        /// <summary>
        /// Created once against the parent's asset session. Activate fills it with manager
        /// requests, and its loaded flag is half of the wait condition in Update.
        /// </summary>
        private readonly AssetRequestBatch mNonWorldAssetBatch;

        public LevelSelectLoadingState(LevelSelectState _parent) : base(_parent)
        {
            mNonWorldAssetBatch = new AssetRequestBatch(_parent.mAssetSession);
        }

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            LevelSelectState parent = mParent;
            GameplayContext gameplayContext = parent.mGameplayContext;

            // Either world loading or the manager batch still pending keeps this state active, and
            // PollWorldLoading runs again at the end of the method.
            bool isLoading = gameplayContext.AreWorldsLoading() ||
                             !mNonWorldAssetBatch.IsLoaded();

            if(!isLoading)
            {
                // Post-load processing runs before any world is fetched or configured below.
                parent.mWorldProcessor.ProcessAfterLoad();

                World mainWorld = gameplayContext.GetWorld("Main");
                World backgroundWorld = gameplayContext.GetWorld("Background");
                World hudWorld = gameplayContext.GetWorld("HUD");
                
                // Each of the four layers requested in Activate gets an empty scene pushed onto
                // its graphics scene.
                mainWorld.mGraphicsScene.PushEmptyScene();
                backgroundWorld.mGraphicsScene.PushEmptyScene();
                hudWorld.mGraphicsScene.PushEmptyScene();
                gameplayContext.GetWorld("QuitMenu").mGraphicsScene.PushEmptyScene();
                
                parent.mParent.SetLoadingScreenState(LoadingScreenState.Off);
                // Only Main and Background have rendering switched on here. The HUD and QuitMenu
                // flags are left unchanged.
                mainWorld.mGraphicsScene.mRenderEnabled = true;
                backgroundWorld.mGraphicsScene.mRenderEnabled = true;

                // NOTE: this overrides the world's fixed simulation time, it doesn't make sense for this menu! hopefully it doesn't cause stability issues!
                float fixedDeltaTime = MainState.GameplayFixedDelta;    // 5ms
                // The same step value goes to both dynamics scenes and to the player and prop
                // managers, so all four use one step.
                mainWorld.mDynamicsScene.SetFixedDeltaTime(ref fixedDeltaTime);
                backgroundWorld.mDynamicsScene.SetFixedDeltaTime(ref fixedDeltaTime);
                gameplayContext.GetManager<PlayerManager>().SetFixedDeltaTime(ref fixedDeltaTime);
                gameplayContext.GetManager<PropManager>().SetFixedDeltaTime(ref fixedDeltaTime);


                mainWorld.mDynamicsScene.PrepareSimulation();

                // Passing true forces a full collection before the count is returned. The count is
                // discarded, so the call is kept only for that collection.
                GC.GetTotalMemory(true);

                // With no gameplay input bound yet, the press-start screen runs first to choose a
                // controller. Otherwise the running state starts after a 100 delay.
                if(gameplayContext.Input == null)
                    return new LevelSelectPressStartState(parent);
                return new LevelSelectDelayState(parent, new LevelSelectRunningState(parent), 100f);
            }

            gameplayContext.PollWorldLoading();
            return this;
        }
            
        public override void Activate()
        {
            LevelSelectState parent = mParent;
            GameplayContext gameplayContext = parent.mGameplayContext;
            // Managers are reset before they request assets, so the batch reflects their fresh
            // state.
            gameplayContext.GetManager<PlayerManager>().Reset();
            gameplayContext.GetManager<PropManager>().Reset();
            gameplayContext.GetManager<SpriteEffectManager>().Reset();
            gameplayContext.GetManager<LightEffectManager>().Reset();

            List<string> materialLibraryUrls = new List<string>();
            AssetRequestBatch batch = mNonWorldAssetBatch;
            // Material libraries named by the sprite effect manager are passed to the main world so
            // it requests them in the same flush.
            gameplayContext.GetManager<PlayerManager>().RequestAssets(batch);
            gameplayContext.GetManager<SpriteEffectManager>().RequestAssets(batch, materialLibraryUrls);
            gameplayContext.GetManager<LightEffectManager>().RequestAssets(batch);
            // The batch is registered before the flush below, so manager and world layer requests
            // go out in the same flush.
            Singleton<AssetManager>.GetInstance().AddRequestBatch(batch);

            gameplayContext.GetWorldLayer("HUD").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("Main").CreateAssetRequests(materialLibraryUrls);
            gameplayContext.GetWorldLayer("Background").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("QuitMenu").CreateAssetRequests(null);
            Singleton<AssetManager>.GetInstance().FlushRequestBatches(parent.mAssetSession);

            // The loading screen is shown here, and Update switches it off once loading completes.
            parent.mParent.SetLoadingScreenState(LoadingScreenState.Loading);
        }
    }
}
