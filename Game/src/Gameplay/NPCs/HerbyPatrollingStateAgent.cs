/*
 * Puts a Herby NPC on its patrol route through the shared patrolling agent, using Herby movement
 * constants. Every update first checks for collisions, which daze it. After a 1000-unit grace
 * period it looks for a human player in range, then flees from one that shares its energy mode or
 * attacks one with a different mode.
 */
using Game.Gameplay.Players;


namespace Game.Gameplay.NPCs
{
    sealed class HerbyPatrollingStateAgent : IStateAgent<NPC>
    {
        const float TurnSpeed = 0.02f;
        const float MoveImpulseForce = 4.5f;
        const float MoveImpulseTime = 10.0f;
        const float MaxMoveSpeed = 0.35f;

        static readonly HerbyPatrollingStateAgent mInstance = new HerbyPatrollingStateAgent();


        HerbyPatrollingStateAgent() { }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;

            // Per-state initialization.
            _npc.mState.mPatrolling.mElapsedTime = 0.0f;

            PatrollingStateAgent.ControlNPC(_npc, TurnSpeed, MoveImpulseForce, MoveImpulseTime, MaxMoveSpeed, 250.0f);
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            // This is checked before the grace period, so a hit dazes the NPC even right after
            // patrolling starts.
            if (_npc.PollCollisions())
            {
                // State transition.
                HerbyDazedStateAgent.ControlNPC(_npc);
                return;
            }

            float lElapsedTime = _npc.mState.mPatrolling.mElapsedTime + _deltaTime;

            if (lElapsedTime > 1000.0f && _npc.IsNotTurning())
            {
                Player lClosestPlayerInRange = _npc.GetClosestPlayerInRange(1.5f, 5.0f, _npc.mIsPatrolTargetIsA, PlayerTypes.Human);

                if (lClosestPlayerInRange != null)
                {
                    // State transition.
                    if (lClosestPlayerInRange.mEnergyMode == _npc.mEnergyMode)
                    {
                        HerbyFleeingStateAgent.ControlNPC(_npc);
                    }

                    else
                    {
                        HerbyAttackingStateAgent.ControlNPC(_npc);
                    }
                    return;
                }
            }
            
            else
            {
                _npc.mState.mPatrolling.mElapsedTime = lElapsedTime;
            }
        }
    }
}
