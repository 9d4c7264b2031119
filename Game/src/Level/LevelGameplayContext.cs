/*
 * Builds the per-level gameplay context: the constructor wires input and vibration for one
 * controller and registers every gameplay manager under its own type, sizing some from the level
 * info, and CreateWorldLayers later loads the five named world layers. The other level states
 * reach these objects only through the type keys and the layer names registered here, so a renamed
 * layer or manager type must be changed in both places.
 */
using System;
using System.Collections.Generic;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.NPCs;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework.Graphics;

namespace Game.Level
{
    sealed internal class LevelGameplayContext
        : GameplayContext
    {
        /// <summary>
        /// Kept so CreateWorldLayers, which runs after construction, can still read the world URLs.
        /// </summary>
        private readonly LevelInfo mLevelInfo;

        // ------------------------------------------------------------------
        public LevelGameplayContext(byte _controllerIndex, LevelInfo _levelInfo, SoundManager _soundManager, String _playerInputUrl)
            : base(_soundManager)
        {
            mLevelInfo = _levelInfo;

            // Input reads the level's ghost input stream alongside the player's own input URL,
            // both tied to one controller index.
            mInput = new GameplayInput(_controllerIndex, _levelInfo.mGhostInputUrl, _playerInputUrl);
            mVibration = new ControllerVibration(_controllerIndex);

            // Each manager is keyed by its own concrete type; Dictionary.Add throws on a duplicate
            // key, so a type can be registered only once.
            Dictionary<Type, Object> managers = mManagers;

            managers.Add(typeof(PlayerManager),             new PlayerManager(this));
            // The NPC, prop and projectile managers take their capacities from the level info
            // rather than fixed sizes.
            managers.Add(typeof(NPCManager),                new NPCManager(this, _levelInfo.mNPCCount));
            managers.Add(typeof(PropManager),               new PropManager(this, _levelInfo.mPropCount));
            managers.Add(typeof(TrinketManager),            new TrinketManager(this));
            managers.Add(typeof(ProjectileManager),         new ProjectileManager(this, _levelInfo.mMaxProjectiles));
            managers.Add(typeof(HUDManager),                new HUDManager());
            managers.Add(typeof(SpriteEffectManager),       new SpriteEffectManager(this));
            managers.Add(typeof(ExplosionEffectManager),    new ExplosionEffectManager(this));
            managers.Add(typeof(LightEffectManager),        new LightEffectManager(this));
        }

        // ------------------------------------------------------------------
        public override void CreateWorldLayers(GraphicsDevice _graphicsDevice, BELRAVEL.ThreadWorker _threadCoworker, AssetSession _assetSession)
        {
            Dictionary<String, WorldLayer> worldLayers = mWorldLayers;
            LevelInfo levelInfo = mLevelInfo;
            // The layer names "Main", "Background", "HUD", "PauseMenu" and "WinMenu" are the exact
            // keys the loading, running, paused, replay and respawn states pass to GetWorld and
            // GetWorldLayer.
            worldLayers.Add("Main", WorldLayer.Create(levelInfo.mWorldUrl, _graphicsDevice, _threadCoworker, _assetSession));
            worldLayers.Add("Background", WorldLayer.Create(levelInfo.mBackgroundWorldUrl, _graphicsDevice, _threadCoworker, _assetSession));
            // The HUD, pause menu and win menu worlds are the same for every level; only Main and
            // Background come from the level info.
            worldLayers.Add("HUD", WorldLayer.Create(@"Game.Content\Worlds\LevelHUD.wld", _graphicsDevice, _threadCoworker, _assetSession));
            worldLayers.Add("PauseMenu", WorldLayer.Create(@"Game.Content\Worlds\PauseMenu.wld", _graphicsDevice, _threadCoworker, _assetSession));
            worldLayers.Add("WinMenu", WorldLayer.Create(@"Game.Content\Worlds\WinMenu.wld", _graphicsDevice, _threadCoworker, _assetSession));
        }
    }
}
