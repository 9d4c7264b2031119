/*
 * Actor subclass holding the per-NPC AI data: a top-level state agent and an optional child agent
 * with their state structs, two patrol X positions with a flag picking the current one, an energy
 * mode, life points, an attached model slot and the collision polygon captured at spawn.
 * GetClosestPlayerInRange builds a box beside the NPC and asks PlayerManager for the closest
 * matching player inside it. PollCollisions takes one life point when the NPC's collider touched a
 * player attack of the same energy colour.
 */
using Microsoft.Xna.Framework;

using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;

using Game.Gameplay.Players;


namespace Game.Gameplay.NPCs
{
    sealed class NPC : Actor
    {
        public NPCState mState;
        public NPCChildState mChildState;

        public IStateAgent<NPC> mStateAgent;
        public IStateAgent<NPC> mChildStateAgent;

        /// <summary>
        /// True selects mPatrolTargetA, false selects B; PatrollingStateAgent flips it, and the
        /// stomp attack uses it to pick its side.
        /// </summary>
        public bool mIsPatrolTargetIsA;
        public float mPatrolTargetA;
        public float mPatrolTargetB;

        public EnergyMode mEnergyMode;
        public ushort mLifePoints;

        public readonly AttachedModel mAttachedModel;
        public Collidable mAttackCollidable;
        public CollidableAttachment mAttackCollidableAttachment;

        /// <summary>
        /// Taken from the collidable in NPCManager.AddNPC; RestoreCollision reuses it to rebuild
        /// the normal collider.
        /// </summary>
        public Vector2[] mCollisionPolygon;

        public bool mCanBeDefeated;
        public NPCType mType;


        public NPC( GameplayContext _gameplayContext, ushort _containerIndex )
            : base( _gameplayContext, _containerIndex )
        {
            // Built once per pooled NPC and reused each time the slot is filled again.
            this.mAttachedModel = new AttachedModel();
        }


        public Player GetClosestPlayerInRange( float _halfYRange, float _xRange, bool _flipDirection, PlayerTypes _playerTypes )
        {
            var dynamicObject = this.mDynamicObject;

            // The box runs _xRange to the right of the NPC and ±_halfYRange vertically; flipping
            // shifts it left. Example: NPC at (10, 0), range 6, half height 2 gives X 10 to 16 and
            // Y -2 to 2, or X 4 to 10 when flipped.
            BoundingBox2D rangeBox = new BoundingBox2D();
            rangeBox.mMinPoint.X = dynamicObject.mInternalTransform.mTranslation.X;
            rangeBox.mMinPoint.Y = dynamicObject.mInternalTransform.mTranslation.Y - _halfYRange;
            rangeBox.mMaxPoint.X = dynamicObject.mInternalTransform.mTranslation.X + _xRange;
            rangeBox.mMaxPoint.Y = dynamicObject.mInternalTransform.mTranslation.Y + _halfYRange;

            if( _flipDirection != false )
                {
                rangeBox.mMinPoint.X -= _xRange;
                rangeBox.mMaxPoint.X -= _xRange;
                }


            PlayerManager playerManager = this.mGameplayContext.GetManager<PlayerManager>();
            return playerManager.GetClosestPlayerInRange( ref dynamicObject.mInternalTransform.mTranslation, ref rangeBox, _playerTypes );
        }


        public bool PollCollisions()
        {
            World world = this.mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = world.mDynamicsScene;
            int collidedWithTypes = dynamicsScene.GetCollidedWithTypes( this.mCollidable );
            // Shift binds looser than +, so this is 1 << (mode + PlayerAttackColor); e.g. mode 1
            // gives PlayerAttackBlue.
            int energyModeType = 1 << (byte)this.mEnergyMode + CollisionTypeBases.PlayerAttackColor;


            if( ( collidedWithTypes & energyModeType ) != 0 )
                {
                // One point per call, however many matching attacks touched in that step.
                this.mLifePoints--;
                return true;
                }

            return false;
        }


        /// <summary>
        /// Reads the patrol point the flag currently selects.
        /// </summary>
        public void GetCurrentPatrolTarget( out float _target )
        {
            if( this.mIsPatrolTargetIsA != false )
                {
                _target = this.mPatrolTargetA;
                }
            else
                {
                _target = this.mPatrolTargetB;
                }
        }
    }
}
