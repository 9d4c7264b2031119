/*
 * Child state agent that walks an NPC back and forth between its two patrol X positions while the
 * "Walk" clip loops. Each Update reads the current patrol point, and within 1 unit flips
 * mIsPatrolTargetIsA and aims at the other point instead. It then sets a mass-scaled impulse
 * toward the point while speed that way is below the cap, and turns the NPC at the stored turn
 * speed. All settings live in the NPC's mChildState.mPatrolling, so the single shared instance
 * serves every NPC.
 */
using BELRAVEL;
using BELRAVEL.Dynamics;


namespace Game.Gameplay.NPCs
{
    sealed class PatrollingStateAgent : IStateAgent<NPC>
    {
        private static readonly PatrollingStateAgent mInstance = new PatrollingStateAgent();


        private PatrollingStateAgent()
        {
        }


        public static void ControlNPC( NPC _npc, float _turnSpeed, float _moveImpulseForce, float _moveImpulseTime, float _maxMoveSpeed, float _animationBlendTime )
        {
            _npc.mChildStateAgent = PatrollingStateAgent.mInstance;
            _npc.mChildState.mPatrolling.mTurnSpeed = _turnSpeed;
            _npc.mChildState.mPatrolling.mMoveImpulseForce = _moveImpulseForce;
            _npc.mChildState.mPatrolling.mMoveImpulseTime = _moveImpulseTime;
            _npc.mChildState.mPatrolling.mMaxMoveSpeed = _maxMoveSpeed;
            _npc.mAnimation.PlayClip( "Walk", true, 0, _animationBlendTime );
        }


        void IStateAgent<NPC>.Update( NPC _npc, ref float _deltaTime )
        {
            DynamicObject dynamicObject = _npc.mDynamicObject;
            float patrolTarget;
            _npc.GetCurrentPatrolTarget( out patrolTarget );

            float dirX = patrolTarget - dynamicObject.mInternalTransform.mTranslation.X;
            float absDirX;

            BELRAVELUtil.AbsoluteValue( ref dirX, out absDirX );

            if( absDirX < 1 )
                {
                // The flip stays on the NPC; if the two points are less than 1 apart it flips on
                // every update.
                _npc.mIsPatrolTargetIsA = !_npc.mIsPatrolTargetIsA;
                _npc.GetCurrentPatrolTarget( out patrolTarget );
                dirX = patrolTarget - dynamicObject.mInternalTransform.mTranslation.X;
                }


            // A gap of exactly 0 counts as leftward.
            if( dirX > 0 )
                {
                // Example: cap 3 and velocity 2.5 sets a new impulse, while 3 sets none, so speed
                // is held near the cap.
                if( dynamicObject.mVelocity.X < _npc.mChildState.mPatrolling.mMaxMoveSpeed )
                    {
                    dynamicObject.mImpulse.mForceX = dynamicObject.mMass * _npc.mChildState.mPatrolling.mMoveImpulseForce;
                    dynamicObject.mImpulse.mTimeLeftX = _npc.mChildState.mPatrolling.mMoveImpulseTime;
                    }
                }
            else
                {
                if( dynamicObject.mVelocity.X > -_npc.mChildState.mPatrolling.mMaxMoveSpeed )
                    {
                    dynamicObject.mImpulse.mForceX = dynamicObject.mMass * -_npc.mChildState.mPatrolling.mMoveImpulseForce;
                    dynamicObject.mImpulse.mTimeLeftX = _npc.mChildState.mPatrolling.mMoveImpulseTime;
                    }
                }


            // Unlike MovingToTargetStateAgent, the stored mTurnSpeed sets how fast the NPC turns.
            if( dirX > 0 )
                {
                _npc.FaceRight( _npc.mChildState.mPatrolling.mTurnSpeed );
                }
            else
                {
                _npc.FaceLeft( _npc.mChildState.mPatrolling.mTurnSpeed );
                }
        }
    }
}
