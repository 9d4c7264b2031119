/*
 * Decides, per action, whether an action that was disabled may be allowed again. A table indexed
 * by action number holds a shared stateless re-enabler for each covered action. Most re-enablers
 * require only that the action is no longer in the player's input buffer. Jump also waits until
 * the player has left the jumping state.
 */
namespace Game.Gameplay.Players
{
	internal static class ActionReEnabling
	{
		public static bool ShouldReEnableAction(Actions _action, Player _player)
		{
			// Actions without an entry hold null here, so asking about them throws a
			// NullReferenceException.
			return mReEnablers[(int)_action].ShouldReEnableAction(_action, _player);
		}
		
		private static IActionReEnabler[] CreateReEnablers()
		{
			// ActionsEnd covers every Actions value used as an index; None, MoveLeft and
			// MoveRight get no re-enabler here.
			IActionReEnabler[] reEnablers = new IActionReEnabler[(int)Actions.ActionsEnd];
			
			reEnablers[(int)Actions.Jump] = JumpActionReEnabler.mInstance;
			reEnablers[(int)Actions.ChangeEnergy] = BasicActionReEnabler.mInstance;
			reEnablers[(int)Actions.DashLeft] = BasicActionReEnabler.mInstance;
			reEnablers[(int)Actions.DashRight] = BasicActionReEnabler.mInstance;
			reEnablers[(int)Actions.OnlyDash] = BasicActionReEnabler.mInstance;
			reEnablers[(int)Actions.Kill] = BasicActionReEnabler.mInstance;
			
			return reEnablers;
		}
		
		private static readonly IActionReEnabler[] mReEnablers = CreateReEnablers();
		
		private sealed class BasicActionReEnabler : IActionReEnabler
		{
			public static readonly BasicActionReEnabler mInstance = new BasicActionReEnabler();
			
			private BasicActionReEnabler()
			{
			}
			
			bool IActionReEnabler.ShouldReEnableAction(Actions _action, Player _player)
			{
				return !_player.mGameplayContext.Input.IsActionInBuffer(_action, _player.mType);
			}
		}
		
		private sealed class JumpActionReEnabler : IActionReEnabler
		{
			public static readonly JumpActionReEnabler mInstance = new JumpActionReEnabler();
			
			private JumpActionReEnabler()
			{
			}
			
			bool IActionReEnabler.ShouldReEnableAction(Actions _action, Player _player)
			{
				// Both conditions must hold: an absent jump input alone cannot re-enable a jump
				// while JumpingStateAgent still controls the player.
				return !(_player.mStateAgent is JumpingStateAgent) && !_player.mGameplayContext.Input.IsActionInBuffer(_action, _player.mType);
			}
		}
		
		private interface IActionReEnabler
		{
			bool ShouldReEnableAction(Actions _action, Player _player);
		}
	}
}
