/*
 * Runs a Troy NPC's patrol and decides when it leaves it: any polled collision sends it to the
 * dazed state, and a human player found ahead sends it to attack. The shared PatrollingStateAgent
 * sets up the movement itself with this type's speed and force constants.
 */
using Game.Gameplay.Players;
using Game.Level;
using BELRAVEL.Framework.Worlds;
using Microsoft.Xna.Framework;

namespace Game.Gameplay.NPCs
{
	internal sealed class TroyPatrollingStateAgent : IStateAgent<NPC>
	{
		private const float TurnSpeed = 0.016f;
		private const float MoveImpulseForce = 4.5f;
		private const float MoveImpulseTime = 10.0f;
		private const float MaxMoveSpeed = 0.7f;
		private const float PollingDelayTime = 500.0f;
		
		private static readonly TroyPatrollingStateAgent mInstance = new TroyPatrollingStateAgent();

		private TroyPatrollingStateAgent()
		{
		}
		
		public static void ControlNPC(NPC _npc)
		{
			_npc.mStateAgent = mInstance;
			_npc.mState.mPatrolling.mElapsedTime = 0.0f;

			PatrollingStateAgent.ControlNPC(_npc, TurnSpeed, MoveImpulseForce, MoveImpulseTime, MaxMoveSpeed, 100.0f);
		}
		
		void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
		{
			// Collisions are checked before the timer, so a hit dazes the NPC even during the
			// search delay.
			if (_npc.PollCollisions())
			{
				TroyDazedStateAgent.ControlNPC(_npc);
				return;
			}

			float elapsedTime = _npc.mState.mPatrolling.mElapsedTime + _deltaTime;

			// Once the timer is past the delay it is no longer stored, so from then on every
			// update without a turn repeats the search.
			if (elapsedTime > PollingDelayTime && _npc.IsNotTurning())
			{
				// Looks for a human player up to 8 units ahead on the side the patrol is facing and
				// within 1.5 units above or below.
				Player player = _npc.GetClosestPlayerInRange(1.5f, 8.0f, _npc.mIsPatrolTargetIsA, PlayerTypes.Human);
				if(player!=null)
					TroyAttackingStateAgent.ControlNPC(_npc);
			}
			else
			{
				_npc.mState.mPatrolling.mElapsedTime = elapsedTime;
			}
		}
	}
}
