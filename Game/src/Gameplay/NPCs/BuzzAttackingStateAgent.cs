/*
 * Runs a Buzz attack as a parent state. It hands the stomp to a child agent, and once stomping
 * ends it returns the NPC to patrolling or idling, depending on which of the two it came from.
 */
using Game.Gameplay.Players;


namespace Game.Gameplay.NPCs
{
    sealed class BuzzAttackingStateAgent : IStateAgent<NPC>
    {
        static readonly BuzzAttackingStateAgent mInstance = new BuzzAttackingStateAgent();


        BuzzAttackingStateAgent() { }


        public static void ControlNPC(NPC _npc)
        {
            // This must run before the assignment below; otherwise the check would see this agent
            // instead of the previous one.
            _npc.mState.mBuzzAttacking.mStateWasPatrol = _npc.mStateAgent is BuzzPatrollingStateAgent;
            _npc.mStateAgent = mInstance;

            BuzzStompingStateAgent.ControlNPC(_npc);
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            if (_npc.mChildState.mStomping.IsStomping == false)
            {
                if (_npc.mState.mBuzzAttacking.mStateWasPatrol)
                {
                    BuzzPatrollingStateAgent.ControlNPC(_npc);
                }

                else
                {
                    BuzzIdlingStateAgent.ControlNPC(_npc);
                }
            }
        }
    }
}
