/*
 * Drives extra-life pickups through one shared agent instance. Each Update queries the main
 * world's dynamics scene for the types this prop's collidable has touched. If a player type is
 * among them, the human player gains one life point, a cue plays, and a sparkle effect appears.
 * The pickup's model, animation and collidable are then removed from the world, and the prop is
 * removed from the prop manager.
 */
using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;
using Game.Gameplay.Players;

namespace Game.Gameplay.Props
{
    internal sealed class LifeStateAgent : IStateAgent<Prop>
    {
        #region Private, Constant, Static Fields

        /// <summary>
        /// Player type mask tested against the collided-with bit set.
        /// </summary>
        private const int PlayerCollidableTypes = CollisionType.Player;

        private static readonly LifeStateAgent mInstance = new LifeStateAgent();

        #endregion

        #region Construction

        private LifeStateAgent()
        {}

        #endregion

        #region Public, Static Methods

        public static void ControlProp( Prop _prop )
        {
            _prop.mStateAgent = mInstance;
            
            // Set starting animation.
            _prop.mAnimation.PlayClip( "Idle", true, 0.0f, 0.0f );
        }

        void IStateAgent<Prop>.Update( Prop _prop, ref float _deltaTime )
        {
            GameplayContext gameplayContext = _prop.mGameplayContext;
            World world = gameplayContext.GetWorld( "Main" );
            
            int collidedWithType = world.mDynamicsScene.GetCollidedWithTypes( _prop.mCollidable );

            // Any collision whose bit set includes a player bit counts, whatever other bits are
            // present.
            if ( ( collidedWithType & PlayerCollidableTypes ) != 0 )
            {
                // Add a life.
                Player player = gameplayContext.GetManager<PlayerManager>().GetPlayer( PlayerTypes.Human );
                player.mLifePoints++;

                // Play sound.
                _prop.Play3DCue( "1Up" );

                // Create sparkle sprite effect.
                Transform propTransform = ((StaticModel)_prop.mSceneModel).mTransform;
                // The sparkle is placed 1.3 above the prop's origin, at a fixed scale of 0.8 with
                // no roll.
                Vector3 translation = new Vector3( propTransform.mTranslation.X, propTransform.mTranslation.Y + 1.3f, propTransform.mTranslation.Z );
                float roll = 0.0f;
                float scale = 0.8f;
                gameplayContext.GetManager<SpriteEffectManager>().AddSpriteEffect( "SparkleWhite", ref translation, ref scale, ref roll );

                // Remove prop.
                GraphicsScene graphicsScene = world.mGraphicsScene;
                // Removes the graphics and dynamics objects before the prop leaves the manager, so
                // nothing of it is left in the scenes.
                graphicsScene.Remove( (StaticModel)_prop.mSceneModel );
                graphicsScene.Remove( _prop.mAnimation );
                world.mDynamicsScene.Remove( _prop.mCollidable );
                gameplayContext.GetManager<PropManager>().RemoveProp( _prop );
            }
        }

        #endregion
    }
}
