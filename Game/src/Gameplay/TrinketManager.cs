/*
 * Tracks the level's collectible trinkets plus one optional final trinket in the main world.
 * AddTrinket starts each trinket's looping clip and adds it to a list. FixedTimeStepUpdate checks
 * collisions for each trinket in that list. An ordinary trinket is collected only by the player;
 * it is then removed from the scene and the list, and the remaining count drives
 * TrinketsCollected. The final trinket is set hidden and Disabled by SetLastTrinket and later
 * shown and Enabled by EnableLastTrinket. It is checked only while Enabled, can be collected by
 * the player or the ghost, and records which one collected it.
 */
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;

namespace Game.Gameplay
{
    internal sealed class TrinketManager
    {
        #region Private & Fields

        /// <summary>
        /// Bit masks tested against the collision types each trinket collidable reports.
        /// </summary>
        private const int PlayerCollidableTypes = CollisionType.Player;
        private const int GhostCollidableTypes = (int)CollisionTypes.Ghost;

        private readonly GameplayContext mGameplayContext;
        private readonly List<WorldStaticModel> mTrinkets = new List<WorldStaticModel>();
        
        /// <summary>
        /// The final trinket uses four states: Disabled, Enabled, PlayerCollected and
        /// GhostCollected. Only Enabled is polled for collisions.
        /// </summary>
        private TrinketState mLastTrinketState;
        public WorldStaticModel mLastTrinket;
        #endregion

        #region Construction

        public TrinketManager( GameplayContext _gameplayContext )
        {
            mGameplayContext = _gameplayContext;
        }

        #endregion

        #region Public, Properties

        public bool TrinketsCollected
        {
            // This is also true before any trinket has been added and after a Reset.
            get { return mTrinkets.Count == 0; }
        }

        public TrinketState LastTrinketState
        {
            get { return mLastTrinketState; }
        }

        #endregion

        #region Public, Methods

        public void AddTrinket( WorldStaticModel _trinket, string _animationClip )
        {
            // The third clip argument grows by 0.1 for each trinket already added, giving 0, 0.1,
            // 0.2 and so on.
            _trinket.mAnimation.PlayClip( _animationClip, true, (float)mTrinkets.Count / 10.0f, 0.0f );
            mTrinkets.Add( _trinket );
        }

        public void SetLastTrinket( WorldStaticModel _trinket )
        {
            // Hide last trinket
            _trinket.mStaticModel.mRenderOptions = RenderOptions.SkippedRender;

            // Store references
            mLastTrinket = _trinket;
            // A hidden, Disabled trinket is skipped by FixedTimeStepUpdate until EnableLastTrinket
            // runs.
            mLastTrinketState = TrinketState.Disabled;
        }

        public void EnableLastTrinket()
        {
            // Relies on SetLastTrinket having stored mLastTrinket first.
            WorldStaticModel lastTrinket = mLastTrinket;
            StaticModel staticModel = lastTrinket.mStaticModel;

            // Replacing SkippedRender with a rendering option makes the trinket visible again.
            staticModel.mRenderOptions = RenderOptions.DiscardMaterialPass;

            lastTrinket.mAnimation.PlayClip( "Float", true, 0.0f, 0.0f );
            mLastTrinketState = TrinketState.Enabled;

            // Play sound
            mGameplayContext.Play3DCue( "IotaOrange", "Main", ref staticModel.mTransform );
        }

        public void Reset()
        {
            // Only the tracking is cleared: scene objects and the mLastTrinket reference are left
            // as they are.
            mTrinkets.Clear();
            mLastTrinketState = TrinketState.Disabled;
        }

        public void FixedTimeStepUpdate()
        {
            GameplayContext gameplayContext = mGameplayContext;
            World mainWorld = gameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = mainWorld.mDynamicsScene;
            
            WorldStaticModel trinket;
            int collidedWithType;
            
            // Is there a final trinket?
            if ( mLastTrinketState == TrinketState.Enabled )
            {
                // The player bit is tested before the ghost bit, so when both are set the player
                // gets the collection.
                trinket = mLastTrinket;
                collidedWithType = dynamicsScene.GetCollidedWithTypes( trinket.mCollidable );

                // Did it collide with the player?
                if ( ( collidedWithType & PlayerCollidableTypes ) != 0 )
                {
                    // Play sound.
                    gameplayContext.Play3DCue( "IotaYellow", "Main", ref trinket.mStaticModel.mTransform );

                    // Remove trinket.
                    RemoveTrinketFromScene( trinket, "SparkleYellow" );
                    
                    // Indicate that is was collected.
                    mLastTrinketState = TrinketState.PlayerCollected;
                }

                // Did it collide with the ghost?
                else if ( ( collidedWithType & GhostCollidableTypes ) != 0 )
                {
                    // Play sound.
                    gameplayContext.Play3DCue( "IotaYellow", "Main", ref trinket.mStaticModel.mTransform );

                    // Remove trinket.
                    RemoveTrinketFromScene( trinket, "SparkleYellow" );
                
                    // Indicate that is was collected.
                    mLastTrinketState = TrinketState.GhostCollected;
                }
            }

            // Check trinkets.
            List<WorldStaticModel> localTrinkets = mTrinkets;

            // After a removal, i is stepped back so that the element shifted into slot i is still
            // checked. For example, removing b from [a, b, c] moves c into index 1, and the loop
            // revisits index 1.
            for ( int i = 0; i < localTrinkets.Count; i++ )
            {
                trinket = localTrinkets[ i ];
                collidedWithType = dynamicsScene.GetCollidedWithTypes( trinket.mCollidable );

                // Did it collide with the player?
                if ( ( collidedWithType & PlayerCollidableTypes ) != 0 )
                {
                    // Play sound
                    gameplayContext.Play3DCue( "IotaYellow", "Main", ref trinket.mStaticModel.mTransform );

                    // Remove trinket.
                    RemoveTrinketFromScene( trinket, "SparkleYellow" );
                    localTrinkets.Remove( trinket );
                    i--;
                }
            }
        }

        /// <summary>
        /// Spawns the sparkle at the trinket's bone at index 1, at 2.4 times that bone's scale and
        /// in world space. It then removes the trinket's collidable, model and animation from the
        /// main world. It does not touch the trinket list, which callers update themselves.
        /// </summary>
        public void RemoveTrinketFromScene( WorldStaticModel _trinket, string _spriteEffect )
        {
            World mainWorld = mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = mainWorld.mDynamicsScene;
            StaticModel staticModel = _trinket.mStaticModel;

            // Create sparkle sprite effect.
            Transform offset;
            offset.mOrientation = Quaternion.Identity;
            offset.mTranslation = Vector3.Zero;
            offset.mScale = 2.4f;
            Transform modelBoneSpace = new Transform();
            // Scales the bone transform first, then applies the model transform, taking the offset
            // from bone space to world space.
            Transform.Combine( ref offset, ref _trinket.mAnimation.mSkinningTransforms[ 1 ], ref modelBoneSpace );
            Transform finalTransform = new Transform();
            Transform.Combine( ref modelBoneSpace, ref staticModel.mTransform, ref finalTransform );
            
            float roll = 0.0f;
            mGameplayContext.GetManager<SpriteEffectManager>().AddSpriteEffect( _spriteEffect, ref finalTransform.mTranslation,
                ref finalTransform.mScale, ref roll );

            // Remove trinket's simulation and graphics.
            dynamicsScene.Remove( _trinket.mCollidable );
            // Both the static model and its animation are removed from the graphics scene, since
            // each was registered there separately.
            mainWorld.mGraphicsScene.Remove( staticModel );
            mainWorld.mGraphicsScene.Remove( _trinket.mAnimation );
        }

        #endregion
    }
}
