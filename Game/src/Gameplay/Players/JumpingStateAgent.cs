/*
 * Starts a jump by giving the player's dynamic object a timed upward impulse, then steers the
 * player in the air until it starts to fall. ControlPlayer sets the jump-disabled flag and
 * installs the shared instance. It also plays the jump clip and a cue chosen by player type, and
 * saves a safe position. Update checks damage first, then lets ProcessInput hand off to dash or
 * absorb. When IsFalling then reports true, it moves to the falling agent with a jump-to-fall clip
 * followed by a queued fall clip.
 */
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
namespace Game.Gameplay.Players
{
	internal sealed class JumpingStateAgent : IStateAgent<Player>
	{
		#region Constants

		private const float JumpImpulseForce = 48.0f;
		private const float JumpImpulseTime = 76.0f;
		private const float MaxMovingSpeed = 1.5f;
		private const float MovingImpulseForce = 3.5f;
		private const float MovingImpulseTime = 10.0f;

		#endregion

		#region Private Instance Members

		// Constructor
		private JumpingStateAgent()
		{
		}

		#endregion

		#region Static Members

		private static readonly JumpingStateAgent mInstance = new JumpingStateAgent();

		public static void ControlPlayer(Player _player, float _animationBlendTime)
		{
			_player.mActionDisabledFlags |= ActionDisabledFlags.Jump;
			_player.mStateAgent = mInstance;

			DynamicObject dynamicObject = _player.mDynamicObject;
			// Vertical force is scaled by mass; for example, a mass of 2 gives 96. The horizontal
			// force is cleared while mTimeLeftX is left unchanged.
			dynamicObject.mImpulse.mForceY = JumpImpulseForce*dynamicObject.mMass;
			dynamicObject.mImpulse.mTimeLeftY = JumpImpulseTime;
			dynamicObject.mImpulse.mForceX = 0.0f;

			_player.mAnimationController = null;
			_player.mAnimation.PlayClip((int)PlayerAnimations.Jump, true, 0.0f, _animationBlendTime);

			if(_player.mType == PlayerTypes.Ghost)
				_player.Play3DCue("EvilPlayerJump");
			else
				_player.Play3DCue("PlayerJump");

			_player.SaveSafePosition();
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
				// Passes the falling agent's own sentinel instead of a blend time. It then plays
				// JumpToFall once and queues the looping Fall clip through
				// QueueAnimationController.
				FallingStateAgent.ControlPlayer(_player, FallingStateAgent.DontPlayAnimation);
				_player.mAnimation.PlayClip((int)PlayerAnimations.JumpToFall, false, 0.0f);
				QueueAnimationController.Control(_player, (int)PlayerAnimations.Fall, true, 0.0f);
				return;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns true only when control has passed to another agent, and the caller must then
		/// stop. An energy-mode switch and air steering keep the jump going, so they fall through
		/// to false.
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
			if(_player.ShouldPerformAction(Actions.SwitchEnergyMode))
			{
				_player.SwitchEnergyMode();
			}

			DynamicObject dynamicObject = _player.mDynamicObject;

			float velocityX = dynamicObject.mVelocity.X;
			// Steering adds a sideways impulse only while speed in that direction is under 1.5.
			// For example, at velocity X of -1.6 a left press is ignored but a right press still
			// pushes. Left is tested first, so holding both steers left unless the player is
			// already at the left limit.
			if(velocityX > -MaxMovingSpeed && _player.ShouldPerformAction(Actions.MoveLeft))
			{
				dynamicObject.mImpulse.mForceX = -MovingImpulseForce*dynamicObject.mMass;
				dynamicObject.mImpulse.mTimeLeftX = MovingImpulseTime;
				_player.FaceLeft(0.05f);
			}
			else if(velocityX < MaxMovingSpeed && _player.ShouldPerformAction(Actions.MoveRight))
			{
				dynamicObject.mImpulse.mForceX = MovingImpulseForce*dynamicObject.mMass;
				dynamicObject.mImpulse.mTimeLeftX = MovingImpulseTime;
				_player.FaceRight(0.05f);
			}
			return false;
		}

		#endregion
	}
}
