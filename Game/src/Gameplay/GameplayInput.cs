/*
 * Gives gameplay one source of input for a controller, whether live, recorded or played back, plus
 * a ghost that always plays back. The constructor picks playback when a player input file is given
 * and recording otherwise. InitializeAfterLoad must run before the first NextFrame, which advances
 * both recorders once per frame and reports finished playback in mStates. Sequence queries for
 * human players go to the player recording or the live input manager, and all other player types
 * read the ghost.
 */
using BELRAVEL;
using BELRAVEL.Framework.Input;
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

using Game.Gameplay.Players;

namespace Game.Gameplay
{
    sealed class GameplayInput
    {

        /// <summary>
        /// Recording capacity; at 60 frames per second, 48000 frames last 800 seconds.
        /// </summary>
        const int MaxRecordedFrames = 48000;

        readonly InputRecorder mPlayerInputRecorder;
        readonly InputRecorder mGhostInputRecorder;

        public readonly byte mControllerIndex;

        public bool mIsPlaybackActive;

        public GameplayInputStates mStates;

        public GameplayInput(
            byte _controllerIndex,
            string _ghostInputFileUrl,
            string _playerInputFileUrl)
        {

            mControllerIndex = _controllerIndex;

            if (_playerInputFileUrl != null)
            {

                // The recorder is built from the stream inside the using block, and the stream is
                // closed right after the constructor returns.
                using (System.IO.Stream inputStream = Singleton<AssetManager>.GetInstance().OpenAsset(_playerInputFileUrl))
                {
                    mPlayerInputRecorder = new InputRecorder(inputStream);
                }

                mIsPlaybackActive = true;

            }
            else
            {

                mPlayerInputRecorder = new InputRecorder(_controllerIndex, GameplayInput.MaxRecordedFrames);
                mIsPlaybackActive = false;

            }

            if (_ghostInputFileUrl != null)
            {

                using (System.IO.Stream inputStream = Singleton<AssetManager>.GetInstance().OpenAsset(_ghostInputFileUrl))
                {
                    mGhostInputRecorder = new InputRecorder(inputStream);
                }

            }
            else
            {
                // With no ghost file, the ghost gets a recorder for controller 0 with a capacity
                // of zero frames.
                mGhostInputRecorder = new InputRecorder(0, 0);
            }

        }

        public static bool ControllerHasValidProfile(
            byte _controllerIndex)
        {

            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {

                // Only the gamer signed in on this controller decides the result; a controller
                // with no signed-in gamer returns false.
                if (_controllerIndex == (byte)gamer.PlayerIndex)
                {

                    // Don't store input for guest accounts.
                    return (!gamer.IsGuest);

                }

            }

            return (false);
        }

        public void InitializeAfterLoad()
        {

            // Ghost will always be playing back input
            mGhostInputRecorder.PrepareForPlayback();

            if (mIsPlaybackActive)
            {
                mPlayerInputRecorder.PrepareForPlayback();
            }
            else
            {
                mPlayerInputRecorder.PrepareForRecord();
            }

        }

        public void NextFrame()
        {

            // Flags are rebuilt from None each frame, so they only describe the current frame.
            this.mStates = GameplayInputStates.None;

            if (!mGhostInputRecorder.NextFrame())
            {
                this.mStates |= GameplayInputStates.GhostPlaybackComplete;
            }

            // When recording, the live frame is saved; when playing back, the file advances and
            // its end is flagged.
            if (!mIsPlaybackActive)
            {
                mPlayerInputRecorder.SaveFrame();
            }
            else if (!mPlayerInputRecorder.NextFrame())
            {
                this.mStates |= GameplayInputStates.PlayerPlaybackComplete;
            }

        }

        public bool IsControllerConnected()
        {

            GamePadState gamePadState = GamePad.GetState((PlayerIndex)mControllerIndex);
            return (gamePadState.IsConnected);

        }

        public bool IsAnyInBuffer(GameInputs _gameInputs)
        {

            // Always reads live input, even during playback, so callers such as the menu respond
            // to the pad while a recording plays.
            InputManager inputManager = Singleton<InputManager>.GetInstance();
            return (inputManager.IsAnyInBuffer(_gameInputs, mControllerIndex));

        }

        public bool IsActionInBuffer(Actions _action, PlayerTypes _playerType)
        {

            return (
                IsSequenceInBuffer(
                    ActionInputs.GetInput((byte)_action), _playerType));

        }

        public bool IsSequenceInBuffer(FrameInput[] _sequence, PlayerTypes _playerType)
        {

            if (_playerType == PlayerTypes.Human)
            {

                if (mIsPlaybackActive)
                {
                    return (mPlayerInputRecorder.IsSequenceInBuffer(_sequence));
                }
                else
                {
                    InputManager inputManager = Singleton<InputManager>.GetInstance();
                    return (inputManager.IsSequenceInBuffer(_sequence, mControllerIndex));
                }

            }

            // Any non-human player type reads the ghost recording.
            return (mGhostInputRecorder.IsSequenceInBuffer(_sequence));

        }

    }

}
