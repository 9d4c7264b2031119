/*
 * Runs timed rumble ramps on one gamepad. Vibrate stores the ramp, and Update, called each frame,
 * advances elapsed time, derives motor strengths from the fraction elapsed and sends them to the
 * pad. Pause silences the pad but keeps the ramp, so the next Update resumes it; Reset silences
 * the pad and drops the ramp.
 */
using BELRAVEL;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Game.Gameplay
{
    sealed class ControllerVibration
    {

        readonly byte mControllerIndex;

        VibrateType mCurrentType;
        float mElapsedTime;
        float mDuration;
        float mMinMotor;
        float mMotorRange;

        public ControllerVibration(
            byte _controllerIndex)
        {
            mCurrentType = VibrateType.None;
            mControllerIndex = _controllerIndex;
        }

        public void Vibrate(
            VibrateType _type,
            float _duration,
            float _max,
            float _min)
        {
            mCurrentType = _type;
            mDuration = _duration;
            mMinMotor = _min;
            // Only the minimum and the range are kept; each motor strength is the minimum plus a
            // fraction of the range.
            mMotorRange = _max - _min;
            mElapsedTime = 0f;
        }

        public void Pause()
        {
            GamePad.SetVibration((PlayerIndex)mControllerIndex, 0f, 0f);
        }

        public void Reset()
        {
            GamePad.SetVibration((PlayerIndex)mControllerIndex, 0f, 0f);
            mCurrentType = VibrateType.None;
        }

        public void Update(ref float _deltaTime)
        {

            float newTime = mElapsedTime + _deltaTime;
            // On the frame the duration is passed, the type becomes None before the switch, so
            // that frame already sends zero to both motors.
            if (newTime > mDuration)
            {
                  
                newTime = mDuration;
                mCurrentType = VibrateType.None;
            }

            float leftMotor, rightMotor;
            float t = newTime / mDuration;
            switch (mCurrentType)
            {

                case VibrateType.None:

                    leftMotor = 0f;
                    rightMotor = 0f;
                    break;

                case VibrateType.LeftToRight:

                    // For example, with max 1, min 0.2 and t 0.25, left is 0.2 + 0.75 * 0.8 = 0.8
                    // and right is 0.2 + 0.25 * 0.8 = 0.4.
                    leftMotor = mMinMotor + (1f - t)*mMotorRange;
                    rightMotor = mMinMotor + t*mMotorRange;
                    break;

                case VibrateType.RightToLeft:

                    leftMotor = mMinMotor + t*mMotorRange;
                    rightMotor = mMinMotor + (1f - t)*mMotorRange;
                    break;

                case VibrateType.Contract:

                    leftMotor = rightMotor = mMinMotor + (1f-t)*mMotorRange;
                    break;

                case VibrateType.Expand:
                default:

                    leftMotor = rightMotor = mMinMotor + t*mMotorRange;
                    break;

            }

            GamePad.SetVibration((PlayerIndex)mControllerIndex, leftMotor, rightMotor);
            mElapsedTime = newTime;

        }

    }

}
