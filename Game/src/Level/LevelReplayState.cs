/*
 * Plays back a won level as a replay, reusing LevelRunningState's fixed-step simulation with the
 * win menu shown over it. Logic and graphics follow the running state, without the HUD, but win
 * conditions enable the final trinket in place and a collection leads nowhere. A dead player is
 * still respawned, and any menu result other than Open leaves the level.
 */
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using Game.Gameplay;
using Game.Gameplay.NPCs;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;

namespace Game.Level
{
    sealed internal class LevelReplayState
        : LevelRunningState
    {
        /// <summary>
        /// Menu drawn in the win menu world; its result decides when the replay ends.
        /// </summary>
        private readonly GameMenu mGameMenu;

        // ------------------------------------------------------------------
        public LevelReplayState(LevelState _parent)
            : base(_parent)
        {
            GameplayContext gameplayContext = _parent.mGameplayContext;
            // The replay uses the WinMenu world, not the PauseMenu world, for its overlay.
            BELRAVEL.Framework.Worlds.World replayMenuWorld = gameplayContext.GetWorld("WinMenu");
            mGameMenu = new GameMenu(replayMenuWorld, _parent.mParent.mSoundManager, gameplayContext.Input);

            // --- adjust menu camera
            Vector3 translation = new Vector3(-.64f, 1.12f, 5.84f);
            Quaternion rotation = Quaternion.Identity;
            replayMenuWorld.mGraphicsScene.mCamera = new FixedCamera(ref translation, ref rotation);
        }

        // ------------------------------------------------------------------
        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            // Simulation comes from the base class; only the per-frame part differs from
            // LevelRunningState.
            UpdateSimulation(ref _deltaTime);
            return InternalUpdate(ref _deltaTime);
        }

        // ------------------------------------------------------------------
        private GameState<LevelState> InternalUpdate(ref float _deltaTime)
        {
            GameMenuResult result = mGameMenu.Update(ref _deltaTime);

            // ==============
            // start logic code
            LevelState parent = mParent;
            LevelGameplayContext gameplayContext = parent.mGameplayContext;
            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();

            // Same per-frame updates as LevelRunningState but without the HUD, whose world is not
            // updated here.
            playerManager.Update(ref _deltaTime);
            gameplayContext.Vibration.Update(ref _deltaTime);
            gameplayContext.GetManager<ExplosionEffectManager>().Update(ref _deltaTime);
            SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();
            spriteEffectManager.Update(ref _deltaTime);
            spriteEffectManager.UpdateTransforms();
            gameplayContext.GetManager<LightEffectManager>().Update(ref _deltaTime);
            gameplayContext.mFollowXCamera.Update(ref _deltaTime);
            gameplayContext.mShakeCamera.Update(ref _deltaTime);
            // end simulation code
            // ==============

            // --- update graphics
            BELRAVEL.Framework.Worlds.World winWorld = gameplayContext.GetWorld("WinMenu");
            BELRAVEL.Framework.Worlds.World mainWorld = gameplayContext.GetWorld("Main");
            BELRAVEL.Framework.Worlds.World backgroundWorld = gameplayContext.GetWorld("Background");
            // Main is not listed here because UpdateSimulation already ran its fixed steps and
            // ended its simulation.
            winWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();
            winWorld.mGraphicsScene.Update(ref _deltaTime);
            mainWorld.mGraphicsScene.Update(ref _deltaTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);


            // --- test for win/loose condition
            LevelType winType = parent.mLevelInfo.mType;
            // The trinket manager is fetched once for the checks below.
            TrinketManager trinketManager = gameplayContext.GetManager<TrinketManager>();
            TrinketState currentTrinketState = trinketManager.LastTrinketState;

            // In a replay no LevelEnableTrinketState runs; the last trinket is enabled right here
            // once its condition is met.
            if (winType == LevelType.DefeatEnemies)
            {
                if (currentTrinketState == TrinketState.Idle)
                {
                    NPCManager npcManager = gameplayContext.GetManager<NPCManager>();
                    if (npcManager.AllDefeated())
                    {
                        gameplayContext.GetManager<TrinketManager>().EnableLastTrinket();
                    }
                }
            }
            else if (winType == LevelType.CollectTrinkets)
            {
                if (currentTrinketState == TrinketState.Idle && trinketManager.TrinketsCollected)
                {
                    gameplayContext.GetManager<TrinketManager>().EnableLastTrinket();
                }
            }
            else if (winType == LevelType.RaceGhost)
            {
                // Ghost races check the same condition as trinket collection, unlike
                // LevelRunningState, which enables the trinket at once for them.
                if (currentTrinketState == TrinketState.Idle && trinketManager.TrinketsCollected)
                {
                    gameplayContext.GetManager<TrinketManager>().EnableLastTrinket();
                }
            }

            // --- check for player reset
            if (playerManager.IsHumanPlayerDead())
            {
                // Passing this as the resumed state means respawn returns straight into the same
                // replay.
                return new LevelDelayState(parent, new LevelRespawnState(parent, this), 1600.0f, LevelDelayOptions.All);
            }

            // --- check for exit menu
            if (result != GameMenuResult.Open)
            {
                // Both Confirm and Cancel end the replay; there is no option to continue.
                return new LevelDelayState(parent, new LevelExitState(), 250.0f, LevelDelayOptions.None);
            }

            // The loop runs until the menu closes, since a PlayerCollected state is not handled
            // here.
            return this;
        }
    }
}
