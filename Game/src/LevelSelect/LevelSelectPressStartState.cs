/*
 * Runs the opening "press start" screen of the level select. The constructor starts the music,
 * places the follow camera far along X aimed at a dummy target, hides the player and turns off its
 * gravity, fixes the HUD camera and zeroes the prompt's alpha. Update renders without simulation
 * and drives a sub-state machine. It waits for the camera pan, then for Confirm from any
 * controller while the prompt fades in, then for storage device selection through an async
 * callback, then for a persistent data load on a worker task, and finally for a short delay. When
 * the machine finishes, input is bound to the chosen controller and the player and camera follow
 * are restored. mSubState is an int so that the callback can write it with Interlocked.
 */
using System;
using System.Threading;
using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectPressStartState : GameState<LevelSelectState>
    {
        /// <summary>
        /// None means the task has not finished yet, and the load sub-state keeps waiting while it
        /// sees that value.
        /// </summary>
        private enum LoadTaskResult
        {
            None,
            Success,
            UnknownError
        }

        /// <summary>
        /// Runs the persistent data load on a worker through the coworker queue. Its result is
        /// published with Interlocked and polled by UpdateState.
        /// </summary>
        private sealed class PersistentDataLoadTask : ITask
        {
            /// <summary>
            /// Stored as an int so that Interlocked.Exchange can write it. Result casts it back to
            /// the enum.
            /// </summary>
            private int mResult;

            private readonly PersistentData mPersistentData;

            public LoadTaskResult Result
            {
                get { return (LoadTaskResult)mResult; }
            }

            public PersistentDataLoadTask(PersistentData _persistentData)
            {
                mPersistentData = _persistentData;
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
                    // Any other failure reports UnknownError, which makes UpdateState reopen the
                    // storage device selector.
                    Interlocked.Exchange(ref mResult, (int)LoadTaskResult.UnknownError);
                }
            }
        }

        /// <summary>
        /// RetrievingStorageDevice has no case in UpdateState, so the machine simply returns false
        /// until DeviceSelected changes the sub-state.
        /// </summary>
        private enum SubState
        {
            CameraPanning,
            WaitingForUserInput,
            RetrievingStorageDevice,
            LoadingPersistentData,
            FinalDelay
        }

        /// <summary>
        /// The fade time is in the same units as _deltaTime.
        /// </summary>
        private const float ButtonFadeInTime = 2000f;

        private int mSubState;
        private readonly Vector4[] mPressStartModelMaterialInputs;

        private float mSubStateElapsedTime;
        /// <summary>
        /// byte.MaxValue means no controller has been chosen yet.
        /// </summary>
        private byte mActiveControllerIndex;

        private PersistentDataLoadTask mLoadTask;
        /// <summary>
        /// Created once in the constructor and reused for every BeginShowSelector call.
        /// </summary>
        private readonly AsyncCallback mDeviceSelectedCallBack;

        public LevelSelectPressStartState(LevelSelectState _parent) : base(_parent)
        {
            mSubStateElapsedTime = 0f;
            mActiveControllerIndex = byte.MaxValue;
            mSubState = (int)SubState.CameraPanning;
            mDeviceSelectedCallBack = DeviceSelected;

            Cue musicCue = _parent.mMusicCue;
            if(!musicCue.IsPlaying)
                musicCue.Play();

            LevelSelectGameplayContext gameplayContext = _parent.mGameplayContext;
            FollowXCamera followXCamera = gameplayContext.mFollowXCamera;
            followXCamera.mPosition = new Vector3(-80f, 20f, 16f);
            followXCamera.mOrientation = Quaternion.Identity;
            TransformedObject defaultTarget = FollowXCamera.mDefaultTarget;
            defaultTarget.mInternalTransform.mTranslation = new Vector3(-80f, -4.5f, 0f);
            followXCamera.mFollowTarget = defaultTarget;
            followXCamera.mTargetOffset = new Vector3(0f, -1.5f, 16f);
            followXCamera.mMaxTurnAngle = 0f;

            Player humanPlayer = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
            // The player stays hidden and weightless until start is pressed. Update restores both
            // when the machine completes.
            humanPlayer.mSceneModel.mRenderOptions = RenderOptions.Disabled;
            humanPlayer.mDynamicObject.mApplyGravity = false;

            World hudWorld = gameplayContext.GetWorld("HUD");
            Vector3 cameraPosition = new Vector3(-18.2f, 0.4f, 3.92f);
            Quaternion cameraOrientation = Quaternion.Identity;
            hudWorld.mGraphicsScene.mCamera = new FixedCamera(ref cameraPosition, ref cameraOrientation);

            mPressStartModelMaterialInputs = hudWorld.mWorldStaticModels["PressStart"].mStaticModel.GetMaterialBindingInputs("PressSTart", "PressStart");
            // The prompt starts fully transparent, and the WaitingForUserInput sub-state raises
            // its alpha.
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

            // UpdateState returns true only from FinalDelay, so this block runs once, on the last
            // frame of this state.
            if(UpdateState(ref _deltaTime))
            {
                gameplayContext.InitializeInput(mActiveControllerIndex);
                parent.mParent.mSoundManager.mEffectsBank.PlayCue("MenuConfirm");

                Player humanPlayer = gameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
                humanPlayer.mSceneModel.mRenderOptions = RenderOptions.Full;
                humanPlayer.mDynamicObject.mApplyGravity = true;
                // The camera switches from the dummy target to the player, with a higher offset
                // and a turn limit of π/4.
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
                    float distanceSquared = 0f;
                    // The panning sub-state ends when the squared distance reported by the camera
                    // is below 1, which means within 1 unit.
                    mParent.mGameplayContext.mFollowXCamera.GetDistanceFromTargetSquared(ref distanceSquared);
                    if(distanceSquared < 1f)
                        mSubState = (int)SubState.WaitingForUserInput;
                    break;
                case SubState.WaitingForUserInput:
                    // While the Guide overlay is visible, no input is read and the fade time does
                    // not advance.
                    if(!Guide.IsVisible)
                    {
                        if(mSubStateElapsedTime < ButtonFadeInTime)
                        {
                            mSubStateElapsedTime += _deltaTime;
                            // For example, after 500 of elapsed time the alpha is 0.25. Adding
                            // stops once 2000 is reached, so the last step can overshoot, such as
                            // 1990 + 20 giving 1.005.
                            mPressStartModelMaterialInputs[0].W = mSubStateElapsedTime / ButtonFadeInTime;
                        }

                        byte activeControllerIndex = byte.MaxValue;
                        
                        InputManager inputManager = Singleton<InputManager>.GetInstance();
                        // The lowest controller index pressing Global_Confirm wins.
                        for(byte i = 0; i < InputManager.MaxPlayers; i++)
                        {
                            if(inputManager.IsAnyInBuffer(GameInputs.Global_Confirm, i))
                            {
                                activeControllerIndex = i;
                                break;
                            }
                        }

                        if(activeControllerIndex != byte.MaxValue)
                        {
                            // A controller without a valid profile gets the sign-in prompt and the
                            // sub-state stays on waiting. One that has a profile moves the machine
                            // to device selection.
                            if(GameplayInput.ControllerHasValidProfile(activeControllerIndex))
                            {
                                mActiveControllerIndex = activeControllerIndex;
                                mSubState = (int)SubState.RetrievingStorageDevice;
                                // The sub-state changes before the selector opens, and
                                // DeviceSelected decides the next step.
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
                        // UnknownError reopens the selector for the same controller, and None
                        // keeps waiting.
                        if(mLoadTask.Result == LoadTaskResult.UnknownError)
                        {
                            mSubState = (int)SubState.RetrievingStorageDevice;
                            StorageDevice.BeginShowSelector((PlayerIndex)mActiveControllerIndex, mDeviceSelectedCallBack, null);
                        }
                        else if(mLoadTask.Result == LoadTaskResult.Success)
                        {
                            mSubStateElapsedTime = 0f;
                            mSubState = (int)SubState.FinalDelay;
                            // FinalDelay only counts time while the Guide is hidden, so the delay
                            // begins after the trial message is dismissed.
                            if(Guide.IsTrialMode)
                                Guide.BeginShowMessageBox("Trial Mode", "Game saves are disabled in trial mode.", new String[] {"OK"}, 0, MessageBoxIcon.None, null, null);
                        }
                    }
                    break;
                case SubState.FinalDelay:
                    if(!Guide.IsVisible)
                    {
                        mSubStateElapsedTime += _deltaTime;
                        // Completes once more than 100 of elapsed time has passed.
                        return mSubStateElapsedTime > 100f;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// A null device sends the machine back to waiting for input. Otherwise the device is
        /// stored and the load task is queued. The task is assigned before the sub-state is
        /// exchanged, so UpdateState never sees LoadingPersistentData without a task to poll.
        /// </summary>
        private void DeviceSelected(IAsyncResult _result)
        {
            StorageDevice storageDevice = StorageDevice.EndShowSelector(_result);
            if(storageDevice != null)
            {
                MainState mainState = mParent.mParent;
                PersistentData persistentData = mainState.mPersistentData;
                persistentData.mStorageDevice = storageDevice;
                mLoadTask = new PersistentDataLoadTask(persistentData);

                mainState.mThreadCoworker.EnqueueTask(mLoadTask);
                Interlocked.Exchange(ref mSubState, (int)SubState.LoadingPersistentData);
            }
            else
                Interlocked.Exchange(ref mSubState, (int)SubState.WaitingForUserInput);
        }
    }
}
