using System;
using System.Collections.Generic;
using System.Threading;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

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
            managers.Add(typeof(PropManager), new PropManager(this, 10));
            managers.Add(typeof(SpriteEffectManager), new SpriteEffectManager(this));
            managers.Add(typeof(LightEffectManager), new LightEffectManager(this));
        }

        public bool IsTerminalAvailable(byte _levelGroupIndex)
        {
            // byte.MaxValue means no level in the group was found; the terminal then needs 255
            // items.
            const byte defaultRequirement = byte.MaxValue;

            byte requiredIotaCount = defaultRequirement;
            List<LevelInfo> levelInfo = mLevelLibrary.mLevelInfo;
            foreach(LevelInfo info in levelInfo)
            {
                // The terminal opens when the cheapest level in the group is affordable.
                if(info.mGroupIndex == _levelGroupIndex && info.mTrinketRequirement < requiredIotaCount)
                    requiredIotaCount = info.mTrinketRequirement;
            }

            int iotaCollected = mPersistentData.GetCollectedIotaCount();
            return iotaCollected >= requiredIotaCount;
        }

        public void InitializeInput(byte _controllerIndex)
        {
            mInput = new GameplayInput(_controllerIndex, null, null);
            mVibration = new ControllerVibration(_controllerIndex);
        }

        public override void CreateWorldLayers(GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker, AssetSession _assetSession)
        {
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

    internal sealed class LevelSelectLoadingState : GameState<LevelSelectState>
    {
        private readonly AssetRequestBatch mNonWorldAssetBatch;

        public LevelSelectLoadingState(LevelSelectState _parent) : base(_parent)
        {
            mNonWorldAssetBatch = new AssetRequestBatch(_parent.mAssetSession);
        }

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            LevelSelectState parent = mParent;
            GameplayContext gameplayContext = parent.mGameplayContext;

            bool isLoading = gameplayContext.AreWorldsLoading() ||
                             !mNonWorldAssetBatch.IsLoaded();

            if(!isLoading)
            {
                parent.mWorldProcessor.ProcessAfterLoad();

                World mainWorld = gameplayContext.GetWorld("Main");
                World backgroundWorld = gameplayContext.GetWorld("Background");
                World hudWorld = gameplayContext.GetWorld("HUD");
                
                mainWorld.mGraphicsScene.PushEmptyScene();
                backgroundWorld.mGraphicsScene.PushEmptyScene();
                hudWorld.mGraphicsScene.PushEmptyScene();
                gameplayContext.GetWorld("QuitMenu").mGraphicsScene.PushEmptyScene();
                
                parent.mParent.SetLoadingScreenState(LoadingScreenState.Off);
                mainWorld.mGraphicsScene.mRenderEnabled = true;
                backgroundWorld.mGraphicsScene.mRenderEnabled = true;

                // NOTE: this overrides the world's fixed simulation time, it doesn't make sense for this menu! hopefully it doesn't cause stability issues!
                float fixedDeltaTime = 5f;    // 5ms
                mainWorld.mDynamicsScene.SetFixedDeltaTime(ref fixedDeltaTime);
                backgroundWorld.mDynamicsScene.SetFixedDeltaTime(ref fixedDeltaTime);
                gameplayContext.GetManager<PlayerManager>().SetFixedDeltaTime(ref fixedDeltaTime);
                gameplayContext.GetManager<PropManager>().SetFixedDeltaTime(ref fixedDeltaTime);


                mainWorld.mDynamicsScene.PrepareSimulation();

                // Forces a full collection after loading so the menu starts with a compacted heap.
                GC.GetTotalMemory(true);

                // No input yet means no controller has been chosen, so the press-start screen runs
                // first; otherwise play resumes after a short delay.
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
            gameplayContext.GetManager<PlayerManager>().Reset();
            gameplayContext.GetManager<PropManager>().Reset();
            gameplayContext.GetManager<SpriteEffectManager>().Reset();
            gameplayContext.GetManager<LightEffectManager>().Reset();

            List<string> meshSetNames = new List<string>();
            AssetRequestBatch batch = mNonWorldAssetBatch;
            // Meshes named by the sprite effect manager are passed to the main world so it
            // requests them in the same flush.
            gameplayContext.GetManager<PlayerManager>().RequestAssets(batch);
            gameplayContext.GetManager<SpriteEffectManager>().RequestAssets(batch, meshSetNames);
            gameplayContext.GetManager<LightEffectManager>().RequestAssets(batch);
            Singleton<AssetManager>.GetInstance().AddRequestBatch(batch);

            gameplayContext.GetWorldLayer("HUD").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("Main").CreateAssetRequests(meshSetNames);
            gameplayContext.GetWorldLayer("Background").CreateAssetRequests(null);
            gameplayContext.GetWorldLayer("QuitMenu").CreateAssetRequests(null);
            Singleton<AssetManager>.GetInstance().FlushRequestBatches(parent.mAssetSession);

            parent.mParent.SetLoadingScreenState(LoadingScreenState.Loading);
        }
    }
	
    internal sealed class LevelSelectMenuState : GameState<LevelSelectState>
    {
        /// <summary>
        /// The level list, models and enabled flags are static and sized for at most 3 levels per
        /// group; a group with more entries would overrun the arrays. They are shared by every menu
        /// instance and refilled by each constructor.
        /// </summary>
        private static readonly List<LevelInfo> mLevelInfo = new List<LevelInfo>(3);
        
        private static readonly WorldDynamicModel[] mSelectionModels = new WorldDynamicModel[3];
        private static readonly WorldDynamicModel[] mTickModels = new WorldDynamicModel[3];
        private static readonly bool[] mIsSelectionEnabled = new bool[3];

        private bool mButtonIsHeld;
        private readonly GameState<LevelSelectState> mResumedState;
        private readonly StaticModel mConfirmButton;

        private UInt16 mSelection;
        private UInt16 mPreviousSelection;
        private bool mCursorInTransition;

        public LevelSelectMenuState(LevelSelectState _parent, GameState<LevelSelectState> _resumedState, byte _levelGroupIndex) : base(_parent)
        {
            mResumedState = _resumedState;
            mSelection = 0;
            // MaxValue means "no previous selection", so the first transition only grows the
            // current icon and shrinks nothing.
            mPreviousSelection = UInt16.MaxValue;
            mCursorInTransition = true;
            
            LevelSelectGameplayContext gameplayContext = _parent.mGameplayContext;

            // If Confirm is already held from the press that opened the menu, confirm and cancel
            // are ignored until it is released, so one press doesn't also pick a level.
            mButtonIsHeld = gameplayContext.Input.IsAnyInBuffer(GameInputs.Confirm);

            List<LevelInfo> levelInfo = mLevelInfo;
            // Cleared first because the static list still holds the previous group's levels.
            levelInfo.Clear();
            foreach(LevelInfo info in _parent.mParent.mLevelLibrary.mLevelInfo)
            {
                if(info.mGroupIndex == _levelGroupIndex)
                    levelInfo.Add(info);
            }

            World hudWorld = gameplayContext.GetWorld("HUD");
            Dictionary<string, WorldDynamicModel> dynamicModels = hudWorld.mWorldDynamicModels;
            WorldDynamicModel collectModel = dynamicModels["Menu_Collect"];
            WorldDynamicModel defeatModel = dynamicModels["Menu_Defeat"];
            WorldDynamicModel raceModel = dynamicModels["Menu_Race"];

            WorldDynamicModel collectTick = dynamicModels["Tick_Collect"];
            WorldDynamicModel defeatTick = dynamicModels["Tick_Defeat"];
            WorldDynamicModel raceTick = dynamicModels["Tick_Race"];

            // All three icons and ticks are hidden first; only the types used by this group are
            // shown again below.
            collectModel.mDynamicModel.mRenderOptions = RenderOptions.Disabled;
            defeatModel.mDynamicModel.mRenderOptions = RenderOptions.Disabled;
            raceModel.mDynamicModel.mRenderOptions = RenderOptions.Disabled;
            collectTick.mDynamicModel.mRenderOptions = RenderOptions.Disabled;
            defeatTick.mDynamicModel.mRenderOptions = RenderOptions.Disabled;
            raceTick.mDynamicModel.mRenderOptions = RenderOptions.Disabled;

            PersistentData persistentData = _parent.mParent.mPersistentData;
            int currentIotaCount = persistentData.GetCollectedIotaCount();
            
            WorldDynamicModel[] selectionModels = mSelectionModels;
            WorldDynamicModel[] tickModels = mTickModels;
            bool[] isSelectionEnabled = mIsSelectionEnabled;
            for(int i = 0; i < levelInfo.Count; i++)
            {
                LevelInfo info = levelInfo[i];
                WorldDynamicModel selectionModel, tickModel;
                // Any type other than Collect or DefeatEnemies uses the race icon and tick. Two
                // levels of the same type in a group share one model, so the later one's position
                // wins.
                if(info.mType == LevelType.Collect)
                {
                    selectionModel = collectModel;
                    tickModel = collectTick;
                }
                else if(info.mType == LevelType.DefeatEnemies)
                {
                    selectionModel = defeatModel;
                    tickModel = defeatTick;
                }
                else
                {
                    selectionModel = raceModel;
                    tickModel = raceTick;
                }

                selectionModels[i] = selectionModel;
                tickModels[i] = tickModel;

                Vector4[] materialInput = selectionModel.mDynamicModel.GetMaterialBindingInputs("icon", "Icons");
                // A level is selectable once the collected count meets its requirement; locked
                // icons are tinted almost black rather than hidden.
                if(currentIotaCount >= info.mTrinketRequirement)
                {
                    isSelectionEnabled[i] = true;
                    materialInput[0] = Vector4.One;
                }
                else
                {
                    isSelectionEnabled[i] = false;
                    materialInput[0] = new Vector4(0.01f, 0.01f, 0.01f, 1f);
                }
            }

            UInt32 iotaCollected = persistentData.mIotaCollected;
            float itemCount = levelInfo.Count;
            // Each icon is 1.5 units wide with a 1 unit gap. For 3 items the row is 3*1.5 + 2*1 =
            // 6.5 units long and the first icon sits at 0.75 - 3.25 = -2.5, so the row is centred
            // on zero with 0.75 as half an icon width.
            float itemTotalLength = itemCount * 1.5f + (itemCount - 1f) * 1f;
            // The translation is an icon's centre, so the first centre starts half an icon in from
            // the row's left edge.
            float itemXPosition = 0.75f - itemTotalLength / 2f;
            for(int i = 0; i < levelInfo.Count; i++)
            {
                WorldDynamicModel selectionModel = selectionModels[i];
                selectionModel.mDynamicObject.mInternalTransform.mTranslation.X = itemXPosition;
                selectionModel.mDynamicModel.mRenderOptions = RenderOptions.Full;
                if((iotaCollected & (1 << levelInfo[i].mLevelIndex)) != 0)
                {
                    // Bit N of the collected mask marks level index N as completed, so mLevelIndex
                    // must stay below 32; at 31 the signed int shift gives the sign bit, which
                    // still tests correctly.
                    WorldDynamicModel tickModel = tickModels[i];
                    tickModel.mDynamicModel.mRenderOptions = RenderOptions.Full;
                    UpdateTickTransform(i);
                }
                // Steps one icon width plus one gap, so icon centres are 2.5 units apart.
                itemXPosition += 1.5f + 1f;
            }

            mConfirmButton = hudWorld.mWorldStaticModels["PressA"].mStaticModel;
            mConfirmButton.mRenderOptions = RenderOptions.Disabled;

            StaticModel screenshot = hudWorld.mWorldStaticModels["Screenshot"].mStaticModel;
            screenshot.ClearMaterials();
            // Alpha starts at 0 in the screenshot binding; the material name is built from the
            // group index, so each group needs a matching asset.
            screenshot.BindMaterial("Material", "Screenshot" + _levelGroupIndex)[0] = new Vector4(1f, 1f, 1f, 0f);

            Vector3 cameraPosition = new Vector3(-2.373f, 0.02f, 8.285f);
            Quaternion cameraOrientation = new Quaternion(0f, -0.108f, 0f, 0.994f);
            hudWorld.mGraphicsScene.mCamera = new FixedCamera(ref cameraPosition, ref cameraOrientation);

            gameplayContext.Vibration.Pause();

            AudioEngine audioEngine = _parent.mParent.mSoundManager.mAudioEngine;
            // Music is lowered and the default category muted while the menu is open; every exit
            // below restores both to full volume.
            audioEngine.GetCategory("Music").SetVolume(0.3f);
            audioEngine.GetCategory("Default").SetVolume(0f);
        }

        public override unsafe GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            const float dt = 5f;
            // _deltaTime is in milliseconds; it is turned into seconds and scaled by 5 to speed up
            // the cursor animation, e.g. 16 ms gives 0.08.
            float deltaTime = _deltaTime * 0.001f * dt;

            LevelSelectState parent = mParent;
            SoundManager soundManager = parent.mParent.mSoundManager;
            LevelSelectGameplayContext gameplayContext = parent.mGameplayContext;

            gameplayContext.GetManager<SpriteEffectManager>().UpdateTransforms();

            World mainWorld = gameplayContext.GetWorld("Main");
            World backgroundWorld = gameplayContext.GetWorld("Background");
            World hudWorld = gameplayContext.GetWorld("HUD");
            
            hudWorld.mDynamicsScene.NoSimulationUpdate();
            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            float zeroTime = 0f;

            hudWorld.mGraphicsScene.Update(ref _deltaTime);
            // The main world's graphics get zero time, which freezes it behind the menu while the
            // HUD and sky keep animating.
            mainWorld.mGraphicsScene.Update(ref zeroTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);

            GameplayInput input = gameplayContext.Input;

            if(mButtonIsHeld)
                mButtonIsHeld = input.IsAnyInBuffer(GameInputs.Confirm);

            int localSelection = mSelection;
            int localPreviousSelection = mPreviousSelection;
            // Read before input is handled, so a move this frame still judges Confirm by the old
            // selection; Confirm is only checked outside a transition anyway.
            bool isCurrentSelectionEnabled = mIsSelectionEnabled[localSelection];

            if(mCursorInTransition)
            {
                DynamicObject dynamicObject = mSelectionModels[localSelection].mDynamicObject;
                DynamicObject previousDynamicObject;

                if(localPreviousSelection != UInt16.MaxValue)
                    previousDynamicObject = mSelectionModels[localPreviousSelection].mDynamicObject;
                else
                    previousDynamicObject = null;

                // The selected icon grows toward a scale of 1.4 and the previous one shrinks back
                // to 1; once within 0.001 both snap to their exact values and the transition ends.
                float distance = 1.4f - dynamicObject.mInternalTransform.mScale;
                if(distance < 0.001f)
                {
                    dynamicObject.mInternalTransform.mScale = 1.4f;
                    if(previousDynamicObject != null)
                        previousDynamicObject.mInternalTransform.mScale = 1f;

                    // The confirm prompt appears only when the transition ends and the level is
                    // unlocked; any selection change hides it again.
                    if(isCurrentSelectionEnabled)
                        mConfirmButton.mRenderOptions = RenderOptions.Full;
                    
                    mCursorInTransition = false;
                }
                else
                {
                    float maxAcceleration = 0.5f;
                    float initialSpeed = 0.1f;
                    float velocity = 0f;

                    // The velocities start at 0 each frame, so the step comes only from what
                    // Decelerate derives from the remaining distance.
                    BELRAVELUtil.Decelerate(&distance, ref initialSpeed, ref maxAcceleration, ref velocity);
                    dynamicObject.mInternalTransform.mScale += velocity * deltaTime;
                    if(previousDynamicObject != null)
                    {
                        float previousMaxAcceleration = 1f;
                        float previousInitialSpeed = 0.1f;
                        float previousVelocity = 0f;

                        float previousDistance = 1f - previousDynamicObject.mInternalTransform.mScale;
                        BELRAVELUtil.Decelerate(&previousDistance, ref previousInitialSpeed, ref previousMaxAcceleration, ref previousVelocity);
                        previousDynamicObject.mInternalTransform.mScale += previousVelocity * deltaTime;
                    }
                }

                // Ticks follow their icon's scale each frame so they stay on its corner while it
                // grows or shrinks.
                UpdateTickTransform(localSelection);
                if(localPreviousSelection != UInt16.MaxValue)
                    UpdateTickTransform(localPreviousSelection);
            }
            else
            {
                if(!mButtonIsHeld)
                {
                    if(input.IsAnyInBuffer(GameInputs.Cancel))
                    {
                        // Scale is reset so the icon is at rest size if this menu is opened again.
                        mSelectionModels[localSelection].mDynamicObject.mInternalTransform.mScale = 1f;
                        soundManager.mEffectsBank.PlayCue("MenuCancel");
                        AudioEngine audioEngine = soundManager.mAudioEngine;
                        audioEngine.GetCategory("Music").SetVolume(1f);
                        audioEngine.GetCategory("Default").SetVolume(1f);
                        return mResumedState;
                    }
                    if(isCurrentSelectionEnabled && input.IsAnyInBuffer(GameInputs.Confirm))
                    {
                        mSelectionModels[localSelection].mDynamicObject.mInternalTransform.mScale = 1f;
                        AudioEngine audioEngine = soundManager.mAudioEngine;
                        soundManager.mEffectsBank.PlayCue("MenuConfirm");
                        audioEngine.GetCategory("Music").SetVolume(1f);
                        audioEngine.GetCategory("Default").SetVolume(1f);
                        // The level chosen is taken from the static list, which still belongs to
                        // this menu's group.
                        return new LevelSelectWarpState(parent, new LevelSelectExitState(mLevelInfo[localSelection]));
                    }
                }

                if(input.IsAnyInBuffer(GameInputs.Right))
                {
                    int itemCount = mLevelInfo.Count;
                    localSelection++;
                    // Selection clamps at both ends rather than wrapping.
                    if(localSelection == itemCount)
                        localSelection = itemCount - 1;
                }
                else if(input.IsAnyInBuffer(GameInputs.Left))
                {
                    localSelection--;
                    if(localSelection == -1)
                        localSelection = 0;
                }

                if(localSelection != mSelection)
                {
                    mConfirmButton.mRenderOptions = RenderOptions.Disabled;
                    mPreviousSelection = mSelection;
                    mSelection = (UInt16)localSelection;
                    mCursorInTransition = true;
                    soundManager.mEffectsBank.PlayCue("MenuToggle");
                }
            }

            return this;
        }

        private static void UpdateTickTransform(int _itemIndex)
        {
            DynamicObject itemModel = mSelectionModels[_itemIndex].mDynamicObject;
            DynamicObject tickModel = mTickModels[_itemIndex].mDynamicObject;

            // The tick is offset up and right from the icon centre in proportion to its scale and
            // kept 0.5 units in front.
            float dX = 0.3f * itemModel.mInternalTransform.mScale;
            float dY = 0.6f * itemModel.mInternalTransform.mScale;
            tickModel.mInternalTransform.mTranslation.X = itemModel.mInternalTransform.mTranslation.X + dX;
            tickModel.mInternalTransform.mTranslation.Y = itemModel.mInternalTransform.mTranslation.Y + dY;
            tickModel.mInternalTransform.mTranslation.Z = itemModel.mInternalTransform.mTranslation.Z + 0.5f;
        }
    }
	
    internal sealed class LevelSelectPressStartState : GameState<LevelSelectState>
    {
        private enum LoadTaskResult
        {
            None,
            Success,
            UnknownError
        }

        private sealed class PersistentDataLoadTask : ITask
        {
            /// <summary>
            /// Kept as an int so the worker thread can publish it with Interlocked.Exchange while
            /// the game thread polls Result.
            /// </summary>
            private int mResult;

            private readonly PersistentData mPersistentData;

            public LoadTaskResult Result
            {
                get { return (LoadTaskResult)mResult; }
            }

            public PersistentDataLoadTask(PersistentData _persistantData)
            {
                mPersistentData = _persistantData;
                mResult = (int)LoadTaskResult.None;
            }

            void ITask.Execute()
            {
                try
                {
                    mPersistentData.Load();
                    Interlocked.Exchange(ref mResult, (int)LoadTaskResult.Success);
                }
                catch(InvalidSaveFileException)
                {
                    // NOTE: if the read fails because of an invalid save file, recreate it with default values!
                    mPersistentData.ResetData();
                    Interlocked.Exchange(ref mResult, (int)LoadTaskResult.Success);
                }
                catch
                {
                    // Any other failure sends the player back to the storage device selector.
                    Interlocked.Exchange(ref mResult, (int)LoadTaskResult.UnknownError);
                }
            }
        }

        private enum SubState
        {
            CameraPanning,
            WaitingForUserInput,
            RetrievingStorageDevice,
            LoadingPersistentData,
            FinalDelay
        }

        private const float ButtonFadeInTime = 2000f;

        /// <summary>
        /// Stored as an int for the same reason: the device selector callback sets it from another
        /// thread.
        /// </summary>
        private int mSubState;
        private readonly Vector4[] mPressStartModelMaterialInputs;

        private float mSubStateElapsedTime;
        private byte mActiveControllerIndex;

        private PersistentDataLoadTask mLoadTask;
        private readonly AsyncCallback mDeviceSelectedCallBack;

        public LevelSelectPressStartState(LevelSelectState _parent) : base(_parent)
        {
            mSubStateElapsedTime = 0f;
            // MaxValue means no controller has pressed Confirm yet.
            mActiveControllerIndex = byte.MaxValue;
            mSubState = (int)SubState.CameraPanning;
            mDeviceSelectedCallBack = DeviceSelected;

            Cue musicCue = _parent.mMusicCue;
            if(!musicCue.IsPlaying)
                musicCue.Play();

            LevelSelectGameplayContext gameplayContext = _parent.mGameplayContext;
            FollowXCamera followXCamera = gameplayContext.mFollowXCamera;
            followXCamera.mPosition = new Vector3(-80f, 20f, 16f);
            followXCamera.mOrientation = new Quaternion(0f, 0f, 0f, 1f);
            TransformedObject defaultTarget = FollowXCamera.mDefaultTarget;
            defaultTarget.mInternalTransform.mTranslation = new Vector3(-80f, -4.5f, 0f);
            followXCamera.mFollowTarget = defaultTarget;
            followXCamera.mTargetOffset = new Vector3(0f, -1.5f, 16f);
            followXCamera.mMaxTurnAngle = 0f;

            Player humanPlayer = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
            humanPlayer.mSceneModel.mRenderOptions = RenderOptions.Disabled;
            humanPlayer.mDynamicObject.mApplyGravity = false;

            World hudWorld = gameplayContext.GetWorld("HUD");
            Vector3 cameraPosition = new Vector3(-18.2f, 0.4f, 3.92f);
            Quaternion cameraOritentation = new Quaternion(0f, 0f, 0f, 1f);
            hudWorld.mGraphicsScene.mCamera = new FixedCamera(ref cameraPosition, ref cameraOritentation);

            mPressStartModelMaterialInputs = hudWorld.mWorldStaticModels["PressStart"].mStaticModel.GetMaterialBindingInputs("PressSTart", "PressStart");
            // The prompt starts transparent and fades in over ButtonFadeInTime (2000 ms) once
            // panning ends.
            mPressStartModelMaterialInputs[0].W = 0f;
        }

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            LevelSelectState parent = mParent;
            LevelSelectGameplayContext gameplayContext = parent.mGameplayContext;
            gameplayContext.GetManager<SpriteEffectManager>().UpdateTransforms();

            FollowXCamera followXCamera = gameplayContext.mFollowXCamera;
            followXCamera.Update(ref _deltaTime);
            gameplayContext.mShakeCamera.Update(ref _deltaTime);

            World world = gameplayContext.GetWorld("Main");
            World backgroundWorld = gameplayContext.GetWorld("Background");
            World hudWorld = gameplayContext.GetWorld("HUD");
            
            world.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();
            hudWorld.mDynamicsScene.NoSimulationUpdate();

            hudWorld.mGraphicsScene.Update(ref _deltaTime);
            world.mGraphicsScene.Update(ref _deltaTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);

            if(UpdateState(ref _deltaTime))
            {
                gameplayContext.InitializeInput(mActiveControllerIndex);
                parent.mParent.mSoundManager.mEffectsBank.PlayCue("MenuConfirm");

                Player humanPlayer = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
                humanPlayer.mSceneModel.mRenderOptions = RenderOptions.Full;
                humanPlayer.mDynamicObject.mApplyGravity = true;
                followXCamera.mFollowTarget = humanPlayer.mDynamicObject;
                followXCamera.mTargetOffset = new Vector3(0f, 4f, 16f);
                followXCamera.mMaxTurnAngle = MathHelper.PiOver4;

                return new LevelSelectRunningState(parent);
            }
            return this;
        }

        private bool UpdateState(ref float _deltaTime)
        {            
            switch((SubState)mSubState)
            {
                case SubState.CameraPanning:
                    float distanceFromTarget = 0f;
                    mParent.mGameplayContext.mFollowXCamera.GetDistanceFromTargetSquared(ref distanceFromTarget);
                    // Compared against 1 because the distance is squared, which means within 1
                    // unit.
                    if(distanceFromTarget < 1f)
                        mSubState = (int)SubState.WaitingForUserInput;
                    break;
                case SubState.WaitingForUserInput:
                    // While the system guide is showing, no input is read and the fade pauses.
                    if(!Guide.IsVisible)
                    {
                        if(mSubStateElapsedTime < ButtonFadeInTime)
                        {
                            mSubStateElapsedTime += _deltaTime;
                            mPressStartModelMaterialInputs[0].W = mSubStateElapsedTime / ButtonFadeInTime;
                        }

                        byte activeControllerIndex = byte.MaxValue;
                        
                        InputManager inputManager = Singleton<InputManager>.GetInstance();
                        // The first of the four controller slots pressing Confirm becomes the
                        // active controller; lower indexes win ties in the same frame.
                        for(byte i = 0; i < 4; i++)
                        {
                            if(inputManager.IsAnyInBuffer(GameInputs.Global_Confirm, i))
                            {
                                activeControllerIndex = i;
                                break;
                            }
                        }

                        if(activeControllerIndex != byte.MaxValue)
                        {
                            // Without a valid profile the sign-in screen is shown and the wait
                            // goes on.
                            if(GameplayInput.ControllerHasValidProfile(activeControllerIndex))
                            {
                                mActiveControllerIndex = activeControllerIndex;
                                mSubState = (int)SubState.RetrievingStorageDevice;
                                // The sub-state is switched before the selector opens, since the
                                // callback may overwrite it.
                                StorageDevice.BeginShowSelector((PlayerIndex)activeControllerIndex, mDeviceSelectedCallBack, null);
                            }
                            else
                                Guide.ShowSignIn(1, false);
                        }
                    }
                    break;
                case SubState.LoadingPersistentData:
                    if(!Guide.IsVisible)
                    {
                        // Result reads None until the worker finishes, so this case just waits.
                        if(mLoadTask.Result == LoadTaskResult.UnknownError)
                        {
                            mSubState = (int)SubState.RetrievingStorageDevice;
                            StorageDevice.BeginShowSelector((PlayerIndex)mActiveControllerIndex, mDeviceSelectedCallBack, null);
                        }
                        else if(mLoadTask.Result == LoadTaskResult.Success)
                        {
                            mSubStateElapsedTime = 0f;
                            mSubState = (int)SubState.FinalDelay;
                            if(Guide.IsTrialMode)
                                Guide.BeginShowMessageBox("Trial Mode", "Game saves are disabled in trial mode.", new String[] {"OK"}, 0, MessageBoxIcon.None, null, null);
                        }
                    }
                    break;
                case SubState.FinalDelay:
                    if(!Guide.IsVisible)
                    {
                        mSubStateElapsedTime += _deltaTime;
                        // The extra 100 ms starts after any trial-mode message is closed.
                        return mSubStateElapsedTime > 100f;
                    }
                    break;
            }
            return false;
        }

        private void DeviceSelected(IAsyncResult result)
        {
            // A null device means the selector was cancelled, so the screen goes back to waiting
            // for a press.
            StorageDevice storageDevice = StorageDevice.EndShowSelector(result);
            if(storageDevice != null)
            {
                MainState mainState = mParent.mParent;
                PersistentData persistentData = mainState.mPersistentData;
                persistentData.mStorageDevice = storageDevice;
                mLoadTask = new PersistentDataLoadTask(persistentData);

                mainState.mThreadCoworker.EnqueueTask(mLoadTask);
                // Set after queueing the task so the polling case always finds mLoadTask assigned.
                Interlocked.Exchange(ref mSubState, (int)SubState.LoadingPersistentData);
            }
            else
                Interlocked.Exchange(ref mSubState, (int)SubState.WaitingForUserInput);
        }
    }
}
