/*
 * Saves persistent data on a worker thread before the level select worlds are built, using a small
 * state machine that retries after a missing profile or a storage failure. Update skips straight
 * to LevelSelectCreatingWorldsState in trial mode or when mSavedRequired is 0, and it checks this
 * every frame before the current sub-state. A failed save opens the sign-in guide or the storage
 * device selector. The selector's callback runs off the update path, so the save result and the
 * sub-state are held as ints and written with Interlocked.Exchange.
 */
using System;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectSavingState : GameState<LevelSelectState>
    {
        enum SubState
        {
            StartingSave = 0,
            WaitingOnSaveResult = 1,
            RetrievingStorageDevice = 2,
            StorageDeviceRetrievalCanceled = 3,
            RetrievingProfile = 4,
        }

        enum SaveTaskResult
        {
            None = 0,
            Success = 1,
            NoPlayerProfile = 2,
            UnknownError = 3,
        }

        /// <summary>
        /// Work item run by the main state's thread coworker. It calls Save once and records
        /// Success, NoPlayerProfile for a GamerPrivilegeException, or UnknownError for any other
        /// exception; Result reads None until Execute has finished.
        /// </summary>
        sealed class PersistentDataSaveTask : BELRAVEL.ITask
        {
            int mResult;
            readonly PersistentData mPersistentData;

            public SaveTaskResult Result
            {
                get
                {
                    return (SaveTaskResult)this.mResult;
                }
            }

            public PersistentDataSaveTask(PersistentData _persistentData)
            {
                this.mPersistentData = _persistentData;
                this.mResult = (int)SaveTaskResult.None;
            }

            void BELRAVEL.ITask.Execute()
            {
                try
                {
                    this.mPersistentData.Save();
                    System.Threading.Interlocked.Exchange(ref this.mResult, (int)SaveTaskResult.Success);
                }
                catch (GamerPrivilegeException)
                {
                    System.Threading.Interlocked.Exchange(ref this.mResult, (int)SaveTaskResult.NoPlayerProfile);
                }
                catch
                {
                    System.Threading.Interlocked.Exchange(ref this.mResult, (int)SaveTaskResult.UnknownError);
                }
            }
        }

        PersistentDataSaveTask mSaveTask;

        /// <summary>
        /// Holds a SubState value as an int so that DeviceSelected can replace it atomically from
        /// the selector callback.
        /// </summary>
        int mSubState;

        readonly AsyncCallback mDeviceSelectedCallBack;

        #region Constructors

        public LevelSelectSavingState(LevelSelectState _parent)
            : base(_parent)
        {
            this.mSaveTask = null;
            this.mSubState = (int)SubState.StartingSave;

            this.mDeviceSelectedCallBack = this.DeviceSelected;
            _parent.mParent.SetLoadingScreenState(LoadingScreenState.Loading);
        }

        #endregion

        public override GameState<LevelSelectState> Update(ref float _deltaTime)
        {
            LevelSelectState levelSelectState = this.mParent;
            MainState mainState = levelSelectState.mParent;
            PersistentData persistentData = mainState.mPersistentData;

            if (Guide.IsTrialMode || persistentData.mSavedRequired == 0)
            {
                return new LevelSelectCreatingWorldsState(this.mParent);
            }

            switch ((SubState)this.mSubState)
            {
                case SubState.StartingSave:
                    // A new task is made for each attempt, so a retry never reads the previous
                    // attempt's result.
                    this.mSaveTask = new PersistentDataSaveTask(persistentData);
                    mainState.mThreadCoworker.EnqueueTask(this.mSaveTask);
                    this.mSubState = (int)SubState.WaitingOnSaveResult;
                    break;
                case SubState.WaitingOnSaveResult:
                    // Results are acted on only while no guide is shown. Success and None leave
                    // the sub-state unchanged, so this state keeps returning itself until the
                    // check at the top moves it on.
                    if (!Guide.IsVisible)
                    {
                        switch (this.mSaveTask.Result)
                        {
                            case SaveTaskResult.NoPlayerProfile:
                                this.mSubState = (int)SubState.RetrievingProfile;
                                // Shows one sign-in pane and does not require online profiles.
                                Guide.ShowSignIn(1, false);
                                break;
                            case SaveTaskResult.UnknownError:
                                this.mSubState = (int)SubState.RetrievingStorageDevice;
                                StorageDevice.BeginShowSelector(
                                    (Microsoft.Xna.Framework.PlayerIndex)levelSelectState
                                        .mGameplayContext.Input.mControllerIndex,
                                    this.mDeviceSelectedCallBack, null);
                                break;
                        }
                    }
                    break;
                // After the sign-in guide closes, a valid profile on the controller retries the
                // save; otherwise saving is given up and world creation goes ahead.
                case SubState.RetrievingProfile:
                    if (!Guide.IsVisible)
                    {
                        if (GameplayInput.ControllerHasValidProfile
                            (levelSelectState.mGameplayContext.Input.mControllerIndex))
                        {
                            this.mSubState = (int)SubState.StartingSave;
                        }
                        else
                        {
                            return new LevelSelectCreatingWorldsState(this.mParent);
                        }
                    }
                    break;
#pragma warning disable 162
                // RetrievingStorageDevice has no case: the state waits until DeviceSelected
                // switches to StartingSave or to this sub-state, which skips saving once the guide
                // closes.
                case SubState.StorageDeviceRetrievalCanceled:
                    if (!Guide.IsVisible)
                    {
                        return new LevelSelectCreatingWorldsState(this.mParent);
                    }
                    break;
#pragma warning restore 162
            }

            return this;
        }

        /// <summary>
        /// Runs when the storage selector finishes. A returned device is stored on the persistent
        /// data and the save is retried; a null device leads to skipping the save.
        /// </summary>
        void DeviceSelected(IAsyncResult _result)
        {
            StorageDevice storageDevice = StorageDevice.EndShowSelector(_result);

            if (storageDevice != null)
            {
                this.mParent.mParent.mPersistentData.mStorageDevice = storageDevice;
                System.Threading.Interlocked.Exchange(ref this.mSubState, (int)SubState.StartingSave);
            }
            else
            {
                System.Threading.Interlocked.Exchange(ref this.mSubState, (int)SubState.StorageDeviceRetrievalCanceled);
            }
        }
    }
}
