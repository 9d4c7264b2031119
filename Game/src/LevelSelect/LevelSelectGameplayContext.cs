/*
 * Sets up the hub's gameplay context: player, prop, sprite-effect and light-effect managers, and
 * four world layers loaded by name. It also decides whether a terminal's level group is open by
 * comparing the collected count from PersistentData with the group's lowest trinket requirement in
 * LevelLibrary. InitializeInput binds input and vibration to one controller.
 */
using System;
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework.Graphics;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectGameplayContext : GameplayContext
    {
        public byte mSelectedLevelGroupIndex;
        
        private readonly LevelLibrary mLevelLibrary;
        private readonly PersistentData mPersistentData;

        public LevelSelectGameplayContext(SoundManager _soundManager, LevelLibrary _levelLibrary,
                                          PersistentData _persistentData, byte _selectedLevelGroupIndex) : base(_soundManager)
        {
            mSelectedLevelGroupIndex = _selectedLevelGroupIndex;
            mLevelLibrary = _levelLibrary;
            mPersistentData = _persistentData;

            Dictionary<Type, object> managers = mManagers;
            managers.Add(typeof(PlayerManager), new PlayerManager(this));
            // The prop manager's pool holds 10 props.
            managers.Add(typeof(PropManager), new PropManager(this, 10));
            managers.Add(typeof(SpriteEffectManager), new SpriteEffectManager(this));
            managers.Add(typeof(LightEffectManager), new LightEffectManager(this));
        }

        public bool IsTerminalAvailable(byte _levelGroupIndex)
        {
            // 255 is the requirement when no level matches, so a group with no levels opens only
            // once the collected count reaches 255.
            const byte defaultRequirement = byte.MaxValue;

            byte requiredIotaCount = defaultRequirement;
            foreach(LevelInfo info in mLevelLibrary.mLevelInfo)
            {
                // Keeps the smallest requirement in the group. Requirements of 5 and 3 give 3, and
                // 4 collected then opens the terminal.
                if(info.mGroupIndex == _levelGroupIndex && info.mTrinketRequirement < requiredIotaCount)
                    requiredIotaCount = info.mTrinketRequirement;
            }

            int collectedIotaCount = mPersistentData.GetCollectedIotaCount();
            return collectedIotaCount >= requiredIotaCount;
        }

        public void InitializeInput(byte _controllerIndex)
        {
            // Until this runs, the context's input and vibration are whatever the base class left
            // there.
            mInput = new GameplayInput(_controllerIndex, null, null);
            mVibration = new ControllerVibration(_controllerIndex);
        }

        public override void CreateWorldLayers(GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker, AssetSession _assetSession)
        {
            // GetWorld looks up these keys, as LevelSelectDelayState does with Main, Background
            // and HUD. Dictionary.Add throws if a key is already present, so this runs once per
            // context.
            Dictionary<string, WorldLayer> worldLayers = mWorldLayers;
            WorldLayer newWorld = WorldLayer.Create(@"Game.Content\Worlds\LevelSelect.wld", _graphicsDevice, _threadCoworker, _assetSession);
            worldLayers.Add("Main", newWorld);
            newWorld = WorldLayer.Create(@"Game.Content\Worlds\Sky1-1.wld", _graphicsDevice, _threadCoworker, _assetSession);
            worldLayers.Add("Background", newWorld);
            newWorld = WorldLayer.Create(@"Game.Content\Worlds\LevelSelectHUD.wld", _graphicsDevice, _threadCoworker, _assetSession);
            worldLayers.Add("HUD", newWorld);
            newWorld = WorldLayer.Create(@"Game.Content\Worlds\QuitMenu.wld", _graphicsDevice, _threadCoworker, _assetSession);
            worldLayers.Add("QuitMenu", newWorld);
        }
    }
}
