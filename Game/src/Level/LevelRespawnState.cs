/*
 * A one-frame state that respawns the human player at the saved safe position, after its death
 * delay. It grants timed invisibility, clears velocity, switches the player to falling, refreshes
 * effects and cameras without advancing the level, snaps the camera if it is too far away, and
 * returns the state it was given.
 */
using System;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Game.Gameplay;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;

namespace Game.Level
{
    sealed internal class LevelRespawnState
        : GameState<LevelState>
    {
        /// <summary>
        /// The running or replay state that sent the player here; returned after this single frame.
        /// </summary>
        private readonly GameState<LevelState> mResumedState;

        // ------------------------------------------------------------------
        public LevelRespawnState(LevelState _parent, GameState<LevelState> _resumedState)
            : base(_parent)
        {
            mResumedState = _resumedState;
        }

        // ------------------------------------------------------------------
        public override GameState<LevelState> Update(ref float _deltaTime)
        {
            LevelGameplayContext gameplayContext = mParent.mGameplayContext;
            BELRAVEL.Framework.Worlds.World mainWorld = gameplayContext.GetWorld("Main");
            BELRAVEL.Framework.Worlds.World backgroundWorld = gameplayContext.GetWorld("Background");

            // A human player is assumed to exist; GetPlayer's result is used without a null check.
            Player player = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
            // Three seconds of invisibility with a visual overlay after respawn; collision types and
            // materials are refreshed to match.
            player.mSceneModel.mRenderOptions = RenderOptions.ColorGrid | RenderOptions.ColorOverlay;
            player.mInvisibleTimeLeft = 3000.0f;
            player.UpdateCollisionTypes();
            player.UpdateMaterials();
            // --- move player to respawn position
            DynamicObject playerDynamicObject = player.mDynamicObject;
            // The saved safe position is two-dimensional, so depth is set to 0.
            playerDynamicObject.mInternalTransform.mTranslation = new Vector3(gameplayContext.mSavedSafePosition.X, gameplayContext.mSavedSafePosition.Y, 0.0f);
            // Velocity is cleared and gravity turned on so the player drops from the respawn point
            // instead of keeping its speed from before death.
            playerDynamicObject.mVelocity = Vector2.Zero;
            playerDynamicObject.mApplyGravity = true;
            FallingStateAgent.ControlPlayer(player, 0.0f);

            // Effects advance with the real delta while the world and cameras below get zero time.
            SpriteEffectManager spriteEffectManager = gameplayContext.GetManager<SpriteEffectManager>();
            spriteEffectManager.Update(ref _deltaTime);
            spriteEffectManager.UpdateTransforms();
            gameplayContext.Vibration.Update(ref _deltaTime);

            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            // --- update cameras
            Single noTime = 0.0f;
            FollowXCamera xCamera = gameplayContext.mFollowXCamera;
            // Zero time lets the camera pick up the player's new target without moving yet.
            xCamera.Update(ref noTime);
            
            mainWorld.mGraphicsScene.Update(ref noTime);
            backgroundWorld.mGraphicsScene.Update(ref noTime);

            // --- this is getting fishy...
            Single distance = 0.0f;
            // The result is squared, so 80 means about 8.94 units; a respawn 10 units away gives
            // 100 and the camera snaps instead of drifting there.
            xCamera.GetDistanceFromTargetSquared(ref distance);
            if (distance > 80.0f)
            {
                xCamera.SnapToTarget();
            }

            return mResumedState;
        }
    }
}
