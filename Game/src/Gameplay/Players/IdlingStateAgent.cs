/*
 * Keeps an idle player standing and hands control to another state agent when damage, input or
 * falling calls for it. ControlPlayer installs the one shared instance as the player's agent.
 * Update then tests conditions in a fixed priority order: damage, jump, falling, dash, absorb and
 * move. The first match transfers control and returns. Only when none matches does it apply an
 * energy-mode switch and update energy.
 */
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
namespace Game.Gameplay.Players
{
	internal sealed class IdlingStateAgent : IStateAgent<Player>
	{
		#region Constants

		/// <summary>
		/// Sentinel blend time. Passing it to ControlPlayer switches the agent but leaves the
		/// current clip and animation controller alone. MovingStateAgent uses it before starting
		/// MoveToIdleAnimationController.
		/// </summary>
		public const float DontPlayAnimation = -1.0f;

		#endregion

		#region Private Instance Members

		// Constructor
		private IdlingStateAgent()
		{
		}

		#endregion

		#region Static Members

		private static readonly IdlingStateAgent mInstance = new IdlingStateAgent();

		public static void ControlPlayer(Player _player, float _animationBlendTime)
		{
			_player.mStateAgent = mInstance;

			if(_animationBlendTime != DontPlayAnimation)
			{
				_player.mAnimationController = null;
				_player.mAnimation.PlayClip((int)PlayerAnimations.Idle, true, 0.0f, _animationBlendTime);
			}
		}

		#endregion

		#region IStateAgent<Player> Members

		void IStateAgent<Player>.Update(Player _player, ref float _deltaTime)
		{
			if(_player.PollForDamage())
			{
				StunnedStateAgent.ControlPlayer(_player, 30.0f);
				return;
			}
			if(_player.ShouldPerformAction(Actions.Jump))
			{
				JumpingStateAgent.ControlPlayer(_player, 100.0f);
				return;
			}
			if(_player.IsFalling())
			{
				FallingStateAgent.ControlPlayer(_player, 100.0f);
				return;
			}
			if(_player.ShouldPerformAction(Actions.DashRight))
			{
				DashingStateAgent.ControlPlayer(_player, Actions.DashRight);
				return;
			}
			if(_player.ShouldPerformAction(Actions.DashLeft))
			{
				DashingStateAgent.ControlPlayer(_player, Actions.DashLeft);
				return;
			}
			if(_player.ShouldPerformAction(Actions.Absorb))
			{
				AbsorbingStateAgent.ControlPlayer(_player);
				return;
			}
			if(_player.ShouldPerformAction(Actions.MoveRight) ||
				_player.ShouldPerformAction(Actions.MoveLeft))
			{
				MovingStateAgent.ControlPlayer(_player);
				return;
			}
			if(_player.ShouldPerformAction(Actions.SwitchEnergyMode))
			{
				_player.SwitchEnergyMode();
			}

			// Reached only on ticks where no other state took over, so energy is updated here only
			// while the player stays idle.
			_player.UpdateEnergy(ref _deltaTime, 75, 1);
		}

		#endregion
	}
}
