/*
 * Puts a Buzz NPC on its patrol route through the shared patrolling agent, using Buzz movement
 * constants. After a grace period it starts an attack whenever a human player comes in range.
 */
using Game.Gameplay.Players;


namespace Game.Gameplay.NPCs
{
    sealed class BuzzPatrollingStateAgent : IStateAgent<NPC>
    {
        const float TurnSpeed = 0.016f;
        const float MoveImpulseForce = 4.4f;
        const float MoveImpulseTime = 10.0f;
        const float MaxMoveSpeed = 0.35f;

        static readonly BuzzPatrollingStateAgent mInstance = new BuzzPatrollingStateAgent();


        BuzzPatrollingStateAgent() { }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;

            // Per-state initialization.
            _npc.mState.mPatrolling.mElapsedTime = 0.0f;

            PatrollingStateAgent.ControlNPC(_npc, TurnSpeed, MoveImpulseForce, MoveImpulseTime, MaxMoveSpeed, 250.0f);
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            // The player search runs only when the stored time plus this frame's delta exceeds
            // 1000 and the NPC isn't turning. Because entry resets the time, each return to
            // patrolling waits 1000 units of _deltaTime before another attack can start.
            float lElapsedTime = _npc.mState.mPatrolling.mElapsedTime + _deltaTime;

            if (lElapsedTime > 1000.0f && _npc.IsNotTurning())
            {
                Player lClosestPlayerInRange = _npc.GetClosestPlayerInRange(1.5f, 5.0f, _npc.mIsPatrolTargetIsA, PlayerTypes.Human);

                if (lClosestPlayerInRange != null)
                {
                    BuzzAttackingStateAgent.ControlNPC(_npc);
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
