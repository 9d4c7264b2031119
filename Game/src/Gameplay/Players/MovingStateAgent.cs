/*
 * Moves the player along the ground with timed horizontal impulses and decides when the run ends.
 * ControlPlayer resets the speed memory, records whether control came from the falling agent,
 * clears vertical force and hands animation to MoveAnimationController. Each Update checks damage,
 * then ProcessInput for dash, absorb or jump, then falling. After that it updates energy and,
 * while under the type's top speed, pushes or brakes the body. It returns to idling once the
 * player, with no direction pressed, slows down or stays at rest. mPreviousSpeed carries the last
 * tick's absolute speed between calls.
 */
using Microsoft.Xna.Framework;
using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
namespace Game.Gameplay.Players
{
	internal sealed class MovingStateAgent : IStateAgent<Player>
	{
		#region Constants

		public const float MovingImpulseForce = 6.8f;
		public const float MovingImpulseTime = 10.0f;
		public const float StoppingImpulseForce = 8.0f;
		public const float StoppingImpulseTime = 10.0f;

		#endregion

		#region Private Instance Members

		private MovingStateAgent()
		{
		}

		#endregion

		#region Static Members

		private static readonly MovingStateAgent mInstance = new MovingStateAgent();

		public static void ControlPlayer(Player _player)
		{
			_player.mState.mMoving.mPreviousSpeed = 0.0f;
			// Must be read before mStateAgent is replaced two lines below; otherwise the test
			// would always see this agent.
			_player.mState.mMoving.mFromFallingState = (_player.mStateAgent is FallingStateAgent);
			_player.mDynamicObject.mImpulse.mForceY = 0.0f;
			_player.mStateAgent = mInstance;

			MoveAnimationController.Control(_player, _player.mState.mMoving.mFromFallingState);
		}

		/// <summary>
		/// Top ground speed compared against absolute velocity X in Update: 1.6 for the Ghost type,
		/// 1.8 for every other type.
		/// </summary>
		public static float MaxMovingSpeed(PlayerTypes _playerType)
		{
			if(_playerType == PlayerTypes.Ghost)
				return 1.6f;
			else
				return 1.8f;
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
			if(ProcessInput(_player))
				return;
			if(_player.IsFalling())
			{
				FallingStateAgent.ControlPlayer(_player, FallingStateAgent.DontPlayAnimation);
				MoveToFallAnimationController.Control(_player);
				return;
			}

			_player.UpdateEnergy(ref _deltaTime, 75, 1);

			DynamicObject dynamicObject = _player.mDynamicObject;

			float absVelocityX;
			BELRAVELUtil.AbsoluteValue(ref dynamicObject.mVelocity.X, out absVelocityX);

			bool pressingMoveButton = false;
			// At or above the cap, no horizontal impulse is set this tick, neither push nor brake.
			// With no direction pressed, the brake pushes against positive velocity. A velocity of
			// exactly 0 takes the last branch.
			if(absVelocityX < MaxMovingSpeed(_player.mType))
			{
				if(_player.ShouldPerformAction(Actions.MoveLeft))
				{
					dynamicObject.mImpulse.mForceX = -MovingImpulseForce*dynamicObject.mMass;
					dynamicObject.mImpulse.mTimeLeftX = MovingImpulseTime;
					_player.FaceLeft(0.06f);
					pressingMoveButton = true;
				}
				else if(_player.ShouldPerformAction(Actions.MoveRight))
				{
					dynamicObject.mImpulse.mForceX = MovingImpulseForce*dynamicObject.mMass;
					dynamicObject.mImpulse.mTimeLeftX = MovingImpulseTime;
					_player.FaceRight(0.06f);
					pressingMoveButton = true;
				}
				else if(dynamicObject.mVelocity.X > 0.0f) // Not pressing move buttons
				{
					dynamicObject.mImpulse.mForceX = -StoppingImpulseForce*dynamicObject.mMass;
					dynamicObject.mImpulse.mTimeLeftX = StoppingImpulseTime;
				}
				else
				{
					dynamicObject.mImpulse.mForceX = StoppingImpulseForce*dynamicObject.mMass;
					dynamicObject.mImpulse.mTimeLeftX = StoppingImpulseTime;
				}
			}

			// slowDown needs speed under 1.0 and lower than last tick, for example 0.8 after 0.9.
			// stopped needs 0 both now and last tick. That covers entering this state with no
			// input, since ControlPlayer sets mPreviousSpeed to 0.
			bool slowDown = (!pressingMoveButton && absVelocityX < 1.0f && absVelocityX < _player.mState.mMoving.mPreviousSpeed);
			bool stopped = (!pressingMoveButton && absVelocityX == 0.0f && _player.mState.mMoving.mPreviousSpeed == 0.0f);
			if(slowDown || stopped)
			{
				// Both branches go to idling without a new clip. The MoveToIdle transition is
				// skipped only when the run began from a fall and the body is fully at rest.
				if(_player.mState.mMoving.mFromFallingState && absVelocityX == 0)
					IdlingStateAgent.ControlPlayer(_player, IdlingStateAgent.DontPlayAnimation);
				else
				{
					IdlingStateAgent.ControlPlayer(_player, IdlingStateAgent.DontPlayAnimation);
					MoveToIdleAnimationController.Control(_player);
				}
				return;
			}

			// Stored only when the run continues, for next tick's slowDown and stopped tests.
			_player.mState.mMoving.mPreviousSpeed = absVelocityX;
		}

		#endregion

		#region Methods

		/// <summary>
		/// True means control passed to another agent. Jump here uses a blend time of 10, against
		/// 100 when jumping from idle.
		/// </summary>
		private static bool ProcessInput(Player _player)
		{
			if(_player.ShouldPerformAction(Actions.DashRight))
			{
				DashingStateAgent.ControlPlayer(_player, Actions.DashRight);
				return true;
			}
			if(_player.ShouldPerformAction(Actions.DashLeft))
			{
				DashingStateAgent.ControlPlayer(_player, Actions.DashLeft);
				return true;
			}
			if(_player.ShouldPerformAction(Actions.Absorb))
			{
				AbsorbingStateAgent.ControlPlayer(_player);
				return true;
			}
			if(_player.ShouldPerformAction(Actions.Jump))
			{
				JumpingStateAgent.ControlPlayer(_player, 10.0f);
				return true;
			}
			if(_player.ShouldPerformAction(Actions.SwitchEnergyMode))
			{
				_player.SwitchEnergyMode();
			}
			return false;
		}

		#endregion
	}
}
