/*
 * Gives each gamepad input its own bit in an int-backed flags enum, so inputs held at the same
 * time combine into one value with bitwise OR. Bits 0 to 19 cover both analog sticks, each with
 * its own "None" bit, plus the face, shoulder, trigger, Back and Start buttons.
 */
using System;

namespace BELRAVEL.Framework.Input
{
    //! Game input flags.
    [Flags]
    public enum GameInputs
    {
        None = 0,
        LeftAnalogLeft = (1 << 0),
        LeftAnalogRight = (1 << 1),
        LeftAnalogUp = (1 << 2),
        LeftAnalogDown = (1 << 3),
        LeftAnalogNone = (1 << 4),
        RightAnalogLeft = (1 << 5),
        RightAnalogRight = (1 << 6),
        RightAnalogUp = (1 << 7),
        RightAnalogDown = (1 << 8),
        RightAnalogNone = (1 << 9),
        X = (1 << 10),
        Y = (1 << 11),
        A = (1 << 12),
        B = (1 << 13),
        L = (1 << 14),
        R = (1 << 15),
        TriggerLeft = (1 << 16),
        TriggerRight = (1 << 17),
        Back = (1 << 18),
        Start = (1 << 19),
        // Names the game code uses for the pad bits above.
        Basic = A | B | X | Y | Back | Start,
        MoveUp = LeftAnalogUp,
        MoveDown = LeftAnalogDown,
        StartEscape = B | Start,
        Player1Jump = A,
        Player1MoveLeft = LeftAnalogLeft,
        Player1MoveRight = LeftAnalogRight,
        Player1ChangeEnergy = B,
        Player1DashMod = X,
        Player1Kill = Back,
        Accept = Y,
        /// <summary>
        /// Several names share one value and some combine bits, e.g. Player1Jump and Confirm are
        /// both A (1 &lt;&lt; 12 = 4096), and PauseButton is Start | Back = 524288 + 262144 =
        /// 786432.
        /// </summary>
        PauseButton = Start | Back,
        Confirm = A,
        Cancel = B,
        Right = LeftAnalogRight,
        Left = LeftAnalogLeft,
        Global_Confirm = A | Start,
    }
}
