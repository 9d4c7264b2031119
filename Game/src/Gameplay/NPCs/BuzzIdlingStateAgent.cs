/*
 * Holds a Buzz NPC still in an idle animation, facing its patrol side, and switches it to the
 * attack state as soon as a human player is found in range.
 */
using Game.Gameplay.Players;


namespace Game.Gameplay.NPCs
{
    sealed class BuzzIdlingStateAgent : IStateAgent<NPC>
    {
        static readonly BuzzIdlingStateAgent mInstance = new BuzzIdlingStateAgent();


        BuzzIdlingStateAgent() { }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;
            _npc.mChildStateAgent = null;
            _npc.mAnimation.PlayClip("Idle", true, 0.0f, 250.0f);

            // A false flag turns the NPC right and a true one turns it left, so the flag decides
            // which side it watches while idle.
            if (_npc.mIsPatrolTargetIsA == false)
            {
                _npc.FaceRight(0.016f);
            }

            else
            {
                _npc.FaceLeft(0.016f);
            }
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            Player lClosestPlayerInRange = _npc.GetClosestPlayerInRange(1.5f, 5.0f, _npc.mIsPatrolTargetIsA, PlayerTypes.Human);

            if (lClosestPlayerInRange != null)
            {
                BuzzAttackingStateAgent.ControlNPC(_npc);
            }
        }
    }
}
