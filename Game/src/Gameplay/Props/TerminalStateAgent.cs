using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
using BELRAVEL.Framework.Input;
using Game.LevelSelect;

namespace Game.Gameplay.Props
{
    /// <summary>
    /// Stateless singleton for a level-select terminal that lights up while the player stands on it
    /// and selects its level on Accept.
    /// </summary>
    internal sealed class TerminalStateAgent : IStateAgent<Prop>
    {
        #region Private, Constant, Static Fields

        private const int PlayerCollidableTypes = CollisionType.Player;

        private static readonly TerminalStateAgent mInstance = new TerminalStateAgent();

        #endregion

        #region Construction

        private TerminalStateAgent()
        {}

        #endregion

        #region Private, Static Methods

        public static void ControlProp( Prop _prop, byte _levelIndex )
        {
            _prop.mStateAgent = mInstance;
            _prop.mState.mTerminal.mLevelIndex = _levelIndex;
            _prop.mState.mTerminal.mIsTerminalActive = false;
            
            // Set starting animation.
            _prop.mAnimation.PlayClip( "Idle", true, 0.0f, 0.0f );
        }

        void IStateAgent<Prop>.Update( Prop _prop, ref float _deltaTime )
        {
            bool isActive = _prop.mState.mTerminal.mIsTerminalActive;
            // A null result here throws on the next line, so this agent needs a
            // LevelSelectGameplayContext.
            LevelSelectGameplayContext gameplayContext = _prop.mGameplayContext as LevelSelectGameplayContext;
            
            // Is the player stepping on the terminal?
            int collidedWithType = gameplayContext.GetWorld( "Main" ).mDynamicsScene.GetCollidedWithTypes( _prop.mCollidable );
            bool steppingOn = ( collidedWithType & PlayerCollidableTypes ) != 0;
            
            // Activates only when not already active, the level is available, it is not already
            // selected, and the player is on it.
            if ( !isActive && gameplayContext.IsTerminalAvailable( _prop.mState.mTerminal.mLevelIndex ) && gameplayContext.mSelectedLevelGroupIndex != _prop.mState.mTerminal.mLevelIndex && steppingOn )
            {
                // Terminal is available and the player is stepping on it.

                // Activate terminal.
                isActive = true;

                // Display 'click' message.
                SceneModel sceneModel = _prop.mSceneModel;
                sceneModel.ClearMaterials( "Equip2" );
                Vector4[] inputs = sceneModel.BindMaterial( "Equip2", "BasicColoredOpaque" );
                inputs[ 0 ] = new Vector4( 0.7f, 1.0f, 1.0f, 0.0f );
                
                inputs = sceneModel.BindMaterial( "Button", "WordsSkinned" );
                inputs[ 0 ] = new Vector4( 1.0f, 1.0f, 1.0f, 1.0f );
                
                // Make terminal blink.
                _prop.mAnimation.SetPlayState( true );
            }
            else if ( isActive && !steppingOn )
            {
                // Terminal is active and the player is no longer on it.

                // Deactivate terminal.
                isActive = false;

                // Remove 'Click' message.
                _prop.mSceneModel.ClearMaterials( "Equip2" );
                _prop.mSceneModel.ClearMaterials( "Button" );
                _prop.mAnimation.SetPlayState( false );
            }

            // Tests the state stored at the start of the update, not isActive, so Accept
            // counts only once the terminal was active in an earlier update.
            if ( _prop.mState.mTerminal.mIsTerminalActive && gameplayContext.Input.IsAnyInBuffer( GameInputs.Accept ) )
            {
                // Select level.
                gameplayContext.mSelectedLevelGroupIndex = _prop.mState.mTerminal.mLevelIndex;

                // Deactivate terminal.
                isActive = false;

                _prop.mSceneModel.ClearMaterials( "Equip2" );
                _prop.mSceneModel.ClearMaterials( "Button" );
                _prop.mAnimation.SetPlayState( false );
            }

            // Written back last so every branch above can change activity with a single
            // assignment.
            _prop.mState.mTerminal.mIsTerminalActive = isActive;
        }

        #endregion
    }
}
