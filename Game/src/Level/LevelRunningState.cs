/*
 * Runs live play for a level on a fixed-step accumulator. UpdateSimulation steps physics and the
 * simulating managers in whole fixed steps, advancing input once per step, and InternalUpdate does
 * per-frame effects, cameras, HUD and rendering before testing win, death and pause. Enabling the
 * final trinket, a win, a death and a pause each leave through a new state; the enable-trinket,
 * respawn and pause states get this instance to resume. LevelReplayState derives from it to reuse
 * the simulation.
 */
using System;
using BELRAVEL.Dynamics;
using Game.Gameplay;
using Game.Gameplay.NPCs;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework;

namespace Game.Level
{
    /// <summary>
    /// Not sealed because LevelReplayState inherits UpdateSimulation.
    /// </summary>
    internal class LevelRunningState
        : GameState<LevelState>
    {
        /// <summary>
        /// Edge detector for Back, so a press held over from another state does not pause at once.
        /// </summary>
        private Boolean mButtonIsHeld;
        /// <summary>
        /// Leftover time not yet used by a fixed step; it persists across frames and across pause
        /// or respawn, since those states resume this object.
        /// </summary>
        private Single mDeltaTimeAccumulator;

        // ------------------------------------------------------------------
        public LevelRunningState(LevelState _parent)
            : base(_parent)
        {
            // Music only starts if it is not already playing, so coming back from pause or respawn
            // does not restart it.
            if (!_parent.mMusicCue.IsPlaying)
            {
                _parent.mMusicCue.Play();
            }
        }

        // ------------------------------------------------------------------
        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            UpdateSimulation(ref _deltaTime);
            return  InternalUpdate(ref _deltaTime);
        }

        // ------------------------------------------------------------------
        public override void Activate()
        {
            // Treating Back as held on activation means pausing needs a fresh press.
            mButtonIsHeld = true;
        }

        // ------------------------------------------------------------------
        protected void UpdateSimulation(ref float _deltaTime)
        {
            LevelGameplayContext gameplayContext = mParent.mGameplayContext;
            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();
            NPCManager npcManager = gameplayContext.GetManager<NPCManager>();
            PropManager propManager = gameplayContext.GetManager<PropManager>();
            TrinketManager trinketManager = gameplayContext.GetManager<TrinketManager>();
            ProjectileManager projectileManager = gameplayContext.GetManager<ProjectileManager>();
            DynamicsScene dynamicsScene = gameplayContext.GetWorld("Main").mDynamicsScene;

            GameplayInput playerInput = gameplayContext.Input;
            
            // With step d, a frame of 2.5d runs two steps and leaves 0.5d in the accumulator; a
            // frame shorter than d runs none.
            mDeltaTimeAccumulator += _deltaTime;
            while (mDeltaTimeAccumulator >= MainState.GameplayFixedDelta)
            {
                mDeltaTimeAccumulator -= MainState.GameplayFixedDelta;

                // Each step prepares, simulates and then lets players read the results before any
                // logic runs, and input advances only after all managers have read it.
                dynamicsScene.PrepareSimulation();
                dynamicsScene.SimulateFixedStep();

                playerManager.PostSimulation();

                // ==============
                // start logic code
                playerManager.FixedTimeStepUpdate();
                npcManager.FixedTimeStepUpdate();
                propManager.FixedTimeStepUpdate();
                projectileManager.FixedTimeStepUpdate();
                trinketManager.FixedTimeStepUpdate();
                // end simulation code
                // ==============
                
                playerInput.NextFrame();
            }

            // The remainder as a fraction of a step, 0.5 in the example above; always in [0, 1),
            // presumably for blending between steps.
            Single timeFraction = mDeltaTimeAccumulator / MainState.GameplayFixedDelta;
            dynamicsScene.EndSimulation(ref timeFraction);
        }

        // ------------------------------------------------------------------
        private unsafe GameState<LevelState> InternalUpdate(ref float _deltaTime)
        {
            // ==============
            // start logic code
            LevelState parent = mParent;
            LevelGameplayContext gameplayContext = parent.mGameplayContext;
            PlayerManager playerManager = gameplayContext.GetManager<PlayerManager>();

            playerManager.Update(ref _deltaTime);
            gameplayContext.Vibration.Update(ref _deltaTime);
            gameplayContext.GetManager<ExplosionEffectManager>().Update(ref _deltaTime);
            SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();
            spriteEffectManager.Update(ref _deltaTime);
            spriteEffectManager.UpdateTransforms();
            gameplayContext.GetManager<LightEffectManager>().Update(ref _deltaTime);
            gameplayContext.mFollowXCamera.Update(ref _deltaTime);
            gameplayContext.mShakeCamera.Update(ref _deltaTime);

            // update HUD
            HUDManager hudManager = gameplayContext.GetManager<HUDManager>();
            Player player = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
            // The HUD is only updated when a human player exists.
            if (player != null)
            {
                // Life points are shown no lower than 0, since they reach -1 on the final death
                // checked below.
                hudManager.SetData(player.mEnergyPoints, Math.Max(player.mLifePoints, (Int16)0));
            }
            // end simulation code
            // ==============

            // --- update graphics
            BELRAVEL.Framework.Worlds.World hudWorld = gameplayContext.GetWorld("HUD");
            BELRAVEL.Framework.Worlds.World mainWorld = gameplayContext.GetWorld("Main");
            BELRAVEL.Framework.Worlds.World backgroundWorld = gameplayContext.GetWorld("Background");
            hudWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();
            hudWorld.mGraphicsScene.Update(ref _deltaTime);
            mainWorld.mGraphicsScene.Update(ref _deltaTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);

            // --- test for win/loose condition
            LevelType winType = parent.mLevelInfo.mType;
            TrinketManager trinketManager = gameplayContext.GetManager<TrinketManager>();
            TrinketState currentTrinketState = trinketManager.LastTrinketState;

            if (winType == LevelType.DefeatEnemies)
            {
                if (currentTrinketState == TrinketState.Idle)
                {
                    NPCManager npcManager = gameplayContext.GetManager<NPCManager>();
                    if (npcManager.AllDefeated())
                    {
                        // Returning with this as the resumed state lets play continue after the
                        // trinket is enabled.
                        return new LevelEnableTrinketState(parent, this, false);
                    }
                }
            }
            else if (winType == LevelType.CollectTrinkets)
            {
                if (currentTrinketState == TrinketState.Idle && trinketManager.TrinketsCollected)
                {
                    return new LevelEnableTrinketState(parent, this, false);
                }
            }
            else if (winType == LevelType.RaceGhost)
            {
                // Once the ghost has collected the trinket, a living human is forced to die, so
                // the race is lost.
                if (currentTrinketState == TrinketState.GhostCollected && !playerManager.IsHumanPlayerDead())
                {
                    player.mForceKill = true;
                }
                else if (currentTrinketState == TrinketState.Idle)
                {
                    // Ghost races enable the trinket as soon as it is idle, with the flag set to
                    // true, unlike the other level types.
                    return new LevelEnableTrinketState(parent, this, true);
                }
            }

            if (currentTrinketState == TrinketState.PlayerCollected)
            {
                MainState mainState = parent.mParent;
                PersistentData persistentData = mainState.mPersistentData;
                UInt32 previous = persistentData.mIotaCollected;
                // Each level owns one bit; level index 3 sets the value 8.
                persistentData.mIotaCollected |= (UInt32)(1 << parent.mLevelInfo.mLevelIndex);
                Boolean changed = persistentData.mIotaCollected != previous;
                // A save is required only when this win set a new bit, so repeating a won level
                // sets 0.
                persistentData.mSavedRequired = BELRAVEL.BELRAVELUtil.BoolToInt(&changed);
                
                // Flags playback so the reload after the celebration goes into LevelReplayState.
                gameplayContext.Input.mIsPlaybackActive = true;
                // --- display something spectacular here
                return new LevelCelebrateState(parent, new LevelLoadingState(parent, false));
            }
            else if (playerManager.IsHumanPlayerDead())
            {
                // While life points stay above -1 the player respawns in this state.
                if (player.mLifePoints > -1)
                {
                    return new LevelDelayState(parent, new LevelRespawnState(parent, this), 1600.0f, LevelDelayOptions.All);
                }
                else
                {
                    // Out of lives: the safe position is stored as the death position and the
                    // level reloads, updating only effects and cameras during the delay.
                    gameplayContext.mSavedDiedPosition = gameplayContext.mSavedSafePosition;
                    return new LevelDelayState(parent, new LevelLoadingState(parent, false), 1600.0f, LevelDelayOptions.UpdateEffects | LevelDelayOptions.UpdateCameras);
                }
            }

            Boolean currentButtonIsHeld = gameplayContext.Input.IsAnyInBuffer(BELRAVEL.Framework.Input.GameInputs.Back);
            // Pauses on a fresh Back press, or at once whenever the controller is disconnected.
            if (!mButtonIsHeld && currentButtonIsHeld || !gameplayContext.Input.IsControllerConnected())
            {
                // --- pause
                return new LevelPausedState(parent, this);
            }

            mButtonIsHeld = currentButtonIsHeld;
            return this;
        }
    }
}
