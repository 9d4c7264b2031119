/*
 * Drives flag props through one shared agent instance. ControlProp stores two patrol targets on
 * the prop and starts the looping Idle clip. Each Update asks the NPC manager whether an enemy is
 * within the range those targets define. When none is, the flag is recolored, a cue is played, and
 * the agent detaches itself from the prop.
 */
using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
using Game.Gameplay.NPCs;

namespace Game.Gameplay.Props
{
    internal sealed class FlagStateAgent : IStateAgent<Prop>
    {
        #region Private, Constant, Static Fields

        private static readonly FlagStateAgent mInstance = new FlagStateAgent();

        #endregion

        #region Construction

        private FlagStateAgent()
        {}

        #endregion

        #region Private, Static Methods

        public static void ControlProp( Prop _prop, float _patrolTargetA, float _patrolTargetB )
        {
            _prop.mStateAgent = mInstance;
            _prop.mState.mFlag.mPatrolTargetA = _patrolTargetA;
            _prop.mState.mFlag.mPatrolTargetB = _patrolTargetB;
            
            // Set starting animation.
            _prop.mAnimation.PlayClip( "Idle", true, 0.0f, 0.0f );
        }

        /// <summary>
        /// The check runs on every update until it first fails; nothing else is done while an enemy
        /// remains in range.
        /// </summary>
        void IStateAgent<Prop>.Update( Prop _prop, ref float _deltaTime )
        {
            NPCManager npcManager = _prop.mGameplayContext.GetManager<NPCManager>();

            // Determine if an enemy is walking around the flag.
            if ( !npcManager.EnemyWithinPatrolRange( ref _prop.mState.mFlag.mPatrolTargetA, ref _prop.mState.mFlag.mPatrolTargetB ) )
            {
                // Finish game state.
                SceneModel sceneModel = _prop.mSceneModel;
                sceneModel.ClearMaterials( "FlagMat" );
                Vector4[] inputs = sceneModel.BindMaterial( "FlagMat", "SkinnedColoredOpaque" );
                inputs[ 0 ] = new Vector4( 0.5f, 1.0f, 0.1f, 0.0f );

                // Play sound
                _prop.Play3DCue( "IotaYellow" );

                // With the agent cleared, this branch does not run again for this prop unless
                // ControlProp attaches an agent again.
                _prop.mStateAgent = null;
            }
        }

        #endregion
    }
}
