/*
 * Shows a HUD menu of the levels in one level group and lets the player choose one, with arrays
 * sized for three items. The constructor filters the level library by group, maps each level type
 * to its HUD selection and tick models, and darkens locked icons. It also centres the row, shows
 * ticks for levels whose bit is set in the collected mask, binds the group's screenshot, fixes the
 * HUD camera and turns audio down. Update renders without simulation and animates the selected
 * item's scale toward 1.4 and the previous item's toward 1. Once that settles, it handles Cancel,
 * Confirm and Left/Right. The static arrays are shared by the constructor, Update and
 * UpdateTickTransform, and are indexed by menu position.
 */
using System;
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectMenuState : GameState<LevelSelectState>
    {
        /// <summary>
        /// Static and cleared by each constructor, so it holds only the current group's levels.
        /// Index i here matches index i in the three arrays below.
        /// </summary>
        private static readonly List<LevelInfo> mLevelInfo = new List<LevelInfo>(3);
        
        /// <summary>
        /// Per menu position, these arrays hold the selection model, the tick model and whether the
        /// level's trinket requirement is met.
        /// </summary>
        private static readonly WorldDynamicModel[] mSelectionModels = new WorldDynamicModel[3];
        private static readonly WorldDynamicModel[] mTickModels = new WorldDynamicModel[3];
        private static readonly bool[] mIsSelectionEnabled = new bool[3];

        /// <summary>
        /// True when Confirm was already held as the menu opened. Until it is released once, both
        /// Cancel and Confirm are ignored, so a press carried in from the previous state does
        /// nothing here.
        /// </summary>
        private bool mButtonIsHeld;
        private readonly GameState<LevelSelectState> mResumedState;
        private readonly StaticModel mConfirmButton;

        private UInt16 mSelection;
        private UInt16 mPreviousSelection;
        /// <summary>
        /// Starts true so that the first item grows to full size as the menu opens, before any
        /// input is accepted.
        /// </summary>
        private bool mCursorInTransition;

        public LevelSelectMenuState(LevelSelectState _parent, GameState<LevelSelectState> _resumedState, byte _levelGroupIndex) : base(_parent)
        {
            mResumedState = _resumedState;
            mSelection = 0;
            // UInt16.MaxValue means there is no previous item. Update checks for it before
            // indexing the arrays with it.
            mPreviousSelection = UInt16.MaxValue;
            mCursorInTransition = true;
            
            LevelSelectGameplayContext gameplayContext = _parent.mGameplayContext;

            mButtonIsHeld = gameplayContext.Input.IsAnyInBuffer(GameInputs.Confirm);

            List<LevelInfo> levelInfo = mLevelInfo;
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

            // All six HUD models are hidden first. The loops below re-enable only the ones the
            // current group uses.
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
                // Collect and DefeatEnemies map to their own models. Every other level type falls
                // through to the race models.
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

                // A level is unlocked when the collected count is at least its trinket
                // requirement; for example, 5 collected against a requirement of 5 unlocks it. The
                // first icon input is then set to all ones, or to 0.01 in x, y and z with w of 1
                // when locked.
                Vector4[] materialInput = selectionModel.mDynamicModel.GetMaterialBindingInputs("icon", "Icons");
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
            // Each item is 1.5 wide with a gap of 1. For three items the total is 3 × 1.5 + 2 × 1
            // = 6.5, so the first X is 0.75 − 3.25 = −2.5, giving −2.5, 0 and 2.5. For two items
            // the positions are −1.25 and 1.25.
            float itemTotalLength = itemCount * 1.5f + (itemCount - 1f) * 1f;
            float itemXPosition = 0.75f - itemTotalLength / 2f;
            for(int i = 0; i < levelInfo.Count; i++)
            {
                WorldDynamicModel selectionModel = selectionModels[i];
                selectionModel.mDynamicObject.mInternalTransform.mTranslation.X = itemXPosition;
                selectionModel.mDynamicModel.mRenderOptions = RenderOptions.Full;
                // mIotaCollected is a bitmask indexed by level index. For example, level index 2
                // tests the bit with value 4, and a set bit shows that item's tick.
                if((iotaCollected & (1 << levelInfo[i].mLevelIndex)) != 0)
                {
                    WorldDynamicModel tickModel = tickModels[i];
                    tickModel.mDynamicModel.mRenderOptions = RenderOptions.Full;
                    // The tick is placed from the item's current scale, which is still the initial
                    // value here.
                    UpdateTickTransform(i);
                }
                itemXPosition += 1.5f + 1f;
            }

            mConfirmButton = hudWorld.mWorldStaticModels["PressA"].mStaticModel;
            mConfirmButton.mRenderOptions = RenderOptions.Disabled;

            StaticModel screenshot = hudWorld.mWorldStaticModels["Screenshot"].mStaticModel;
            screenshot.ClearMaterials();
            // The screenshot material name is the group index appended to "Screenshot", for
            // example "Screenshot1" for group 1. Its first input is set with w of zero.
            screenshot.BindMaterial("Material", "Screenshot" + _levelGroupIndex)[0] = new Vector4(1f, 1f, 1f, 0f);

            // This replaces the HUD world's camera with a fixed one for the menu.
            Vector3 cameraPosition = new Vector3(-2.373f, 0.02f, 8.285f);
            Quaternion cameraOrientation = new Quaternion(0f, -0.108f, 0f, 0.994f);
            hudWorld.mGraphicsScene.mCamera = new FixedCamera(ref cameraPosition, ref cameraOrientation);

            gameplayContext.Vibration.Pause();

            AudioEngine audioEngine = _parent.mParent.mSoundManager.mAudioEngine;
            // Music drops to 0.3 and the Default category is silenced. Both are restored to 1 when
            // the menu is left through Cancel or Confirm.
            audioEngine.GetCategory("Music").SetVolume(0.3f);
            audioEngine.GetCategory("Default").SetVolume(0f);
        }

        public override unsafe GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            // Scaled as _deltaTime × 0.001 × 5. For example, a 16 ms frame gives 0.016 × 5 = 0.08.
            const float dt = 5f;
            float deltaTime = _deltaTime * 0.001f * dt;

            LevelSelectState parent = mParent;
            SoundManager soundManager = parent.mParent.mSoundManager;
            LevelSelectGameplayContext gameplayContext = parent.mGameplayContext;

            gameplayContext.GetManager<SpriteEffectManager>().UpdateTransforms();

            World mainWorld = gameplayContext.GetWorld("Main");
            World backgroundWorld = gameplayContext.GetWorld("Background");
            World hudWorld = gameplayContext.GetWorld("HUD");
            
            // No world is simulated. The main graphics scene receives zero elapsed time, while the
            // HUD and background scenes get the frame delta.
            hudWorld.mDynamicsScene.NoSimulationUpdate();
            mainWorld.mDynamicsScene.NoSimulationUpdate();
            backgroundWorld.mDynamicsScene.NoSimulationUpdate();

            float zeroTime = 0f;

            hudWorld.mGraphicsScene.Update(ref _deltaTime);
            mainWorld.mGraphicsScene.Update(ref zeroTime);
            backgroundWorld.mGraphicsScene.Update(ref _deltaTime);

            GameplayInput input = gameplayContext.Input;

            // Once released, the flag stays false, because nothing in Update sets it back to true.
            if(mButtonIsHeld)
                mButtonIsHeld = input.IsAnyInBuffer(GameInputs.Confirm);

            int localSelection = mSelection;
            int localPreviousSelection = mPreviousSelection;
            bool isCurrentSelectionEnabled = mIsSelectionEnabled[localSelection];

            // While the scale animation runs, no input is read. Input handling resumes only after
            // the snap below clears the transition flag.
            if(mCursorInTransition)
            {
                DynamicObject dynamicObject = mSelectionModels[localSelection].mDynamicObject;
                DynamicObject previousDynamicObject;

                if(localPreviousSelection != UInt16.MaxValue)
                    previousDynamicObject = mSelectionModels[localPreviousSelection].mDynamicObject;
                else
                    previousDynamicObject = null;

                // Within 0.001 of 1.4 the current item snaps to 1.4 and the previous item is
                // forced to exactly 1, whether or not it had arrived. The confirm prompt appears
                // only for an unlocked item.
                float distance = 1.4f - dynamicObject.mInternalTransform.mScale;
                if(distance < 0.001f)
                {
                    dynamicObject.mInternalTransform.mScale = 1.4f;
                    if(previousDynamicObject != null)
                        previousDynamicObject.mInternalTransform.mScale = 1f;

                    if(isCurrentSelectionEnabled)
                        mConfirmButton.mRenderOptions = RenderOptions.Full;
                    
                    mCursorInTransition = false;
                }
                else
                {
                    float maxSpeed = 0.5f;
                    float decelerationRange = 0.1f;
                    float velocity = 0f;

                    // Velocity starts at zero each frame. Decelerate receives the remaining
                    // distance, a range of 0.1 and a cap of 0.5, and the resulting velocity is
                    // scaled by deltaTime.
                    BELRAVELUtil.Decelerate(&distance, ref decelerationRange, ref maxSpeed, ref velocity);
                    dynamicObject.mInternalTransform.mScale += velocity * deltaTime;
                    if(previousDynamicObject != null)
                    {
                        float previousMaxSpeed = 1f;
                        float previousDecelerationRange = 0.1f;
                        float previousVelocity = 0f;

                        // The previous item's distance is usually negative (1 − 1.4 = −0.4), so it
                        // shrinks toward 1 with a cap of 1.
                        float previousDistance = 1f - previousDynamicObject.mInternalTransform.mScale;
                        BELRAVELUtil.Decelerate(&previousDistance, ref previousDecelerationRange, ref previousMaxSpeed, ref previousVelocity);
                        previousDynamicObject.mInternalTransform.mScale += previousVelocity * deltaTime;
                    }
                }

                // Ticks are repositioned every transition frame so they follow the changing item
                // scales.
                UpdateTickTransform(localSelection);
                if(localPreviousSelection != UInt16.MaxValue)
                    UpdateTickTransform(localPreviousSelection);
            }
            else
            {
                if(!mButtonIsHeld)
                {
                    // Cancel is checked before Confirm. Both reset the chosen item's scale to 1
                    // and restore the audio volumes before leaving.
                    if(input.IsAnyInBuffer(GameInputs.Cancel))
                    {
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
                        // The chosen LevelInfo goes to the exit state, which is wrapped in a warp
                        // state.
                        return new LevelSelectWarpState(parent, new LevelSelectExitState(mLevelInfo[localSelection]));
                    }
                }

                // Right takes precedence over Left, and the selection clamps at the ends without
                // wrapping. For example, with three items at index 2, Right stays at 2, so no
                // transition starts and no sound plays.
                if(input.IsAnyInBuffer(GameInputs.Right))
                {
                    int itemCount = mLevelInfo.Count;
                    localSelection++;
                    if(localSelection == itemCount)
                        localSelection = itemCount - 1;
                }
                else if(input.IsAnyInBuffer(GameInputs.Left))
                {
                    localSelection--;
                    if(localSelection == -1)
                        localSelection = 0;
                }

                // A changed selection hides the confirm prompt, records the old index and starts a
                // new transition.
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

        /// <summary>
        /// Offsets the tick from its item in proportion to the item's scale. At scale 1 the offset
        /// is (0.3, 0.6), at 1.4 it is (0.42, 0.84), and Z is always +0.5.
        /// </summary>
        private static void UpdateTickTransform(int _itemIndex)
        {
            DynamicObject itemModel = mSelectionModels[_itemIndex].mDynamicObject;
            DynamicObject tickModel = mTickModels[_itemIndex].mDynamicObject;

            float dX = 0.3f * itemModel.mInternalTransform.mScale;
            float dY = 0.6f * itemModel.mInternalTransform.mScale;
            tickModel.mInternalTransform.mTranslation.X = itemModel.mInternalTransform.mTranslation.X + dX;
            tickModel.mInternalTransform.mTranslation.Y = itemModel.mInternalTransform.mTranslation.Y + dY;
            tickModel.mInternalTransform.mTranslation.Z = itemModel.mInternalTransform.mTranslation.Z + 0.5f;
        }
    }
}
