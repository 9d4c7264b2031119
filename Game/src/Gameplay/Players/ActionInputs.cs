/*
 * Maps each player action to the list of inputs that make it up. The table is built once, when the
 * class is first used, and GetInput reads it by action number.
 */
using BELRAVEL.Framework.Input;

namespace Game.Gameplay.Players
{
	internal static class ActionInputs
	{
		public static FrameInput[] GetInput(int _action)
		{
			// There is no range check, so a number outside the table throws. The array returned is
			// the shared table entry, so writing into it changes every later lookup.
			return mValues[_action];
		}
		
		private static FrameInput[][] CreateActionInputsList()
		{
			// ActionsEnd covers every Actions value used as an index; None gets no input list
			// here, so GetInput returns null for it.
			FrameInput[][] inputs = new FrameInput[(int)Actions.ActionsEnd][];
			
			FrameInput[] jumpInput = 
				{ new FrameInput(GameInputs.Player1Jump, 0) };
			FrameInput[] moveLeftInput = 
				{ new FrameInput(GameInputs.Player1MoveLeft, 0) };
			FrameInput[] moveRightInput = 
				{ new FrameInput(GameInputs.Player1MoveRight, 0) };
			
			FrameInput[] changeEnergyInput = 
				{ new FrameInput(GameInputs.Player1ChangeEnergy, 0) };
			// A dash combines the dash modifier with a direction; OnlyDash is the modifier alone.
			FrameInput[] dashLeftInput = 
				{ new FrameInput(GameInputs.Player1DashMod, 0),
					new FrameInput(GameInputs.Player1MoveLeft, 0) };
			FrameInput[] dashRightInput =
				{ new FrameInput(GameInputs.Player1DashMod, 0),
					new FrameInput(GameInputs.Player1MoveRight, 0) };
			FrameInput[] onlyDashInput = 
				{ new FrameInput(GameInputs.Player1DashMod, 0) };
			FrameInput[] killInput =
				{ new FrameInput(GameInputs.Player1Kill, 0) };
			
			inputs[(int)Actions.DashRight] = dashRightInput;
			inputs[(int)Actions.Jump] = jumpInput;
			inputs[(int)Actions.MoveLeft] = moveLeftInput;
			inputs[(int)Actions.MoveRight] = moveRightInput;
			inputs[(int)Actions.ChangeEnergy] = changeEnergyInput;
			inputs[(int)Actions.DashLeft] = dashLeftInput;
			inputs[(int)Actions.OnlyDash] = onlyDashInput;
			inputs[(int)Actions.Kill] = killInput;
			
			return inputs;
		}
		
		/// <summary>
		/// Filled by the static initializer before GetInput can run, so every lookup sees the
		/// finished table.
		/// </summary>
		private static readonly FrameInput[][] mValues = CreateActionInputsList();
	}
}
