/*
 * Sends a Herby NPC running to the patrol target opposite the one it was heading for, using the
 * moving-to-target child agent with faster flee constants. It drops cloud puffs every 300 units
 * along the way. A collision at any point switches it to the daze state; otherwise it resumes
 * patrolling once it has reached the target and FleeTime has passed.
 */
using BELRAVEL;
using Microsoft.Xna.Framework;


namespace Game.Gameplay.NPCs
{
    sealed class HerbyFleeingStateAgent : IStateAgent<NPC>
    {
        const float TurnSpeed = 0.08f;
        const float FleeImpulseForce = 6.5f;
        const float FleeImpulseTime = 10.0f;
        const float MaxFleeSpeed = 1.5f;
        const float FleeTime = 1000.0f;

        static readonly HerbyFleeingStateAgent mInstance = new HerbyFleeingStateAgent();


        HerbyFleeingStateAgent() { }


        public static void ControlNPC(NPC _npc)
        {
            _npc.mStateAgent = mInstance;

            // Per-state initialization.
            _npc.mState.mMovingToTarget.mElapsedTime = 0.0f;
            // Setting this to zero makes the first puff spawn on the first update.
            _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect = 0.0f;
            _npc.mAnimation.PlayClip("Flee", true, 0.0f, 50.0f);
            _npc.Play3DCue("HerbyRun");
            
            float lTargetCoordinateX;

            // This is inverted compared with the attack states: a false flag picks target A, so
            // the NPC runs away from the side it would attack.
            if (_npc.mIsPatrolTargetIsA == false)
            {
                lTargetCoordinateX = _npc.mPatrolTargetA;
            }
            else
            {
                lTargetCoordinateX = _npc.mPatrolTargetB;
            }

            MovingToTargetStateAgent.ControlNPC(_npc, lTargetCoordinateX, TurnSpeed, FleeImpulseForce, FleeImpulseTime, MaxFleeSpeed);
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            // Collisions are checked before timing, so a hit wins even on the frame the flee would
            // end.
            if (_npc.PollCollisions())
            {
                // State transition.
                HerbyDazedStateAgent.ControlNPC(_npc);
                return;
            }

            float lElapsedTime = _npc.mState.mMovingToTarget.mElapsedTime + _deltaTime;

            // Reaching the target doesn't end the flee before FleeTime, and FleeTime alone doesn't
            // end it before the target is reached. No hitbox was added, so no exit step is needed.
            if (_npc.mChildState.mMovingToTarget.mAtTarget && lElapsedTime > FleeTime)
            {
                // State transition.
                HerbyPatrollingStateAgent.ControlNPC(_npc);
            }
            
            else
            {
                _npc.mState.mMovingToTarget.mElapsedTime = lElapsedTime;
                float lTimeTillNextSpriteEffect = _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect - _deltaTime;

                if (lTimeTillNextSpriteEffect < 0.0f)
                {
                    // This is the same puff as the Herby attack: offset (0, 0.3, -1) at 0.4 scale
                    // in the NPC's display frame.
                    Transform lRelativeTransform = new Transform();
                    lRelativeTransform.mOrientation = Quaternion.Identity;
                    lRelativeTransform.mTranslation = new Vector3(0.0f, 0.3f, -1.0f);
                    lRelativeTransform.mScale = 0.4f;
                    
                    Transform lAbsoluteTransform = new Transform();
                    Transform.Combine(ref lRelativeTransform, ref _npc.mDynamicObject.mDisplayTransform, ref lAbsoluteTransform);
                    float lRoll = 0.0f;
                    _npc.mGameplayContext.GetManager<SpriteEffectManager>().AddSpriteEffect("Cloud", ref lAbsoluteTransform.mTranslation, ref lAbsoluteTransform.mScale, ref lRoll);
                    _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect = 300.0f;
                }

                else
                {
                    _npc.mState.mMovingToTarget.mTimeTillNextSpriteEffect = lTimeTillNextSpriteEffect;
                }
            }
        }
    }
}
