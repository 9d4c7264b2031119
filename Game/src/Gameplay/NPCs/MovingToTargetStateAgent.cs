/*
 * Child state agent that pushes an NPC along X toward a fixed target position handed to ControlNPC
 * and stored in the NPC's mChildState.mMovingToTarget. Each Update measures the horizontal gap:
 * within 1 unit it sets mAtTarget and applies no push, otherwise it sets a mass-scaled impulse
 * toward the target while speed that way is below the cap. It turns the NPC toward the target on
 * every call with a fixed turn speed, and mAtTarget is set back to false only by ControlNPC.
 */
using BELRAVEL;
using BELRAVEL.Dynamics;


namespace Game.Gameplay.NPCs
{
    sealed class MovingToTargetStateAgent : IStateAgent<NPC>
    {
        private static readonly MovingToTargetStateAgent mInstance = new MovingToTargetStateAgent();


        private MovingToTargetStateAgent()
        {
        }


        public static void ControlNPC( NPC _npc, float _target, float _turnSpeed, float _moveImpulseForce, float _moveImpulseTime, float _maxMoveSpeed )
        {
            _npc.mChildStateAgent = MovingToTargetStateAgent.mInstance;
            _npc.mChildState.mMovingToTarget.mAtTarget = false;
            _npc.mChildState.mMovingToTarget.mTurnSpeed = _turnSpeed;
            _npc.mChildState.mMovingToTarget.mTarget = _target;
            _npc.mChildState.mMovingToTarget.mMoveImpulseForce = _moveImpulseForce;
            _npc.mChildState.mMovingToTarget.mMoveImpulseTime = _moveImpulseTime;
            _npc.mChildState.mMovingToTarget.mMaxMoveSpeed = _maxMoveSpeed;
        }


        void IStateAgent<NPC>.Update( NPC _npc, ref float _deltaTime )
        {
            DynamicObject dynamicObject = _npc.mDynamicObject;
            float dirX = _npc.mChildState.mMovingToTarget.mTarget - dynamicObject.mInternalTransform.mTranslation.X;
            float absDirX;
            // Direction is taken from the signed gap before the AbsoluteValue call.
            bool directionRight = dirX > 0;

            BELRAVELUtil.AbsoluteValue( ref dirX, out absDirX );

            // Inside 1 unit no impulse is set, but the facing code below still runs.
            if( absDirX < 1 )
                {
                _npc.mChildState.mMovingToTarget.mAtTarget = true;
                }
            else if( dirX > 0 )
                {
                // Example: cap 5 and velocity 4.9 sets a new impulse, while 5 sets none. Force is
                // mass times the stored value, so every mass gets the same push per unit mass.
                if( dynamicObject.mVelocity.X < _npc.mChildState.mMovingToTarget.mMaxMoveSpeed )
                    {
                    dynamicObject.mImpulse.mForceX = dynamicObject.mMass * _npc.mChildState.mMovingToTarget.mMoveImpulseForce;
                    dynamicObject.mImpulse.mTimeLeftX = _npc.mChildState.mMovingToTarget.mMoveImpulseTime;
                    }
                }
            else
                {
                if( dynamicObject.mVelocity.X > -_npc.mChildState.mMovingToTarget.mMaxMoveSpeed )
                    {
                    dynamicObject.mImpulse.mForceX = dynamicObject.mMass * -_npc.mChildState.mMovingToTarget.mMoveImpulseForce;
                    dynamicObject.mImpulse.mTimeLeftX = _npc.mChildState.mMovingToTarget.mMoveImpulseTime;
                    }
                }


            if( directionRight != false )
                {
                // Uses a fixed 0.016 rather than the stored mTurnSpeed.
                _npc.FaceRight( 0.016f );
                }
            else
                {
                _npc.FaceLeft( 0.016f );
                }
        }
    }
}
