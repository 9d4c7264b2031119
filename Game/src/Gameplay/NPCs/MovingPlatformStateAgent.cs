/*
 * Moves a platform NPC back and forth along X or Y at a constant speed, setting one velocity
 * component each update and turning it to face its direction of travel. ControlNPC stores the path
 * settings in the NPC's per-state data, and Update flips direction on a counter driven by the
 * travel time.
 */
using BELRAVEL.Dynamics;


namespace Game.Gameplay.NPCs
{
    sealed class MovingPlatformStateAgent : IStateAgent<NPC>
    {
        static readonly MovingPlatformStateAgent mInstance = new MovingPlatformStateAgent();


        MovingPlatformStateAgent() { }


        public static void ControlNPC(NPC _npc, bool _axisIsX, float _moveSpeed, bool _flipDirection, float _travelTime)
        {
            _npc.mStateAgent = mInstance;
            
            // Per-state initialization.
            _npc.mState.mMovingPlatform.mTravelTime = _travelTime;
            _npc.mState.mMovingPlatform.mElapsedTravelTime = 0.0f;
            // Starting the counter at 1 makes the first leg last one travel time and each later
            // leg last two. With a travel time of 2000, the platform moves 2000 one way, then 4000
            // back, then 4000 forward. _flipDirection picks which way that short first leg goes.
            _npc.mState.mMovingPlatform.mDirectionCounter = 1;
            _npc.mState.mMovingPlatform.mDirectionIsFlipped = _flipDirection;
            _npc.mState.mMovingPlatform.mAxisIsX = _axisIsX;
            _npc.mState.mMovingPlatform.mMoveSpeed = _moveSpeed;
        }


        void IStateAgent<NPC>.Update(NPC _npc, ref float _deltaTime)
        {
            DynamicObject lDynamicObject = _npc.mDynamicObject;

            _npc.mState.mMovingPlatform.mElapsedTravelTime += _deltaTime;

            if (_npc.mState.mMovingPlatform.mElapsedTravelTime > _npc.mState.mMovingPlatform.mTravelTime)
            {
                // Resetting to zero discards the overshoot, so each leg runs long by up to one
                // frame's delta.
                _npc.mState.mMovingPlatform.mElapsedTravelTime = 0.0f;
                _npc.mState.mMovingPlatform.mDirectionCounter++;

                if (_npc.mState.mMovingPlatform.mDirectionCounter == 2)
                {
                    _npc.mState.mMovingPlatform.mDirectionIsFlipped = !_npc.mState.mMovingPlatform.mDirectionIsFlipped;
                    _npc.mState.mMovingPlatform.mDirectionCounter = 0;
                }
            }

            if (_npc.mState.mMovingPlatform.mDirectionIsFlipped)
            {
                // Only the chosen axis is written; the other velocity component is left as it was.
                if (_npc.mState.mMovingPlatform.mAxisIsX)
                {
                    lDynamicObject.mVelocity.X = -_npc.mState.mMovingPlatform.mMoveSpeed;
                }

                else
                {
                    lDynamicObject.mVelocity.Y = -_npc.mState.mMovingPlatform.mMoveSpeed;
                }

                _npc.FaceLeft(0.05f);
            }

            else
            {
                if (_npc.mState.mMovingPlatform.mAxisIsX)
                {
                    lDynamicObject.mVelocity.X = _npc.mState.mMovingPlatform.mMoveSpeed;
                }

                else
                {
                    lDynamicObject.mVelocity.Y = _npc.mState.mMovingPlatform.mMoveSpeed;
                }

                _npc.FaceRight(0.05f);
            }
        }
    }
}
