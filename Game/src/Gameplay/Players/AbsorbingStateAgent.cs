/*
 * Puts a player into a hovering shield state. ControlPlayer freezes movement, spawns an energy
 * sphere around the player and starts a looping sound; the player manager then calls Update each
 * fixed tick through IStateAgent. Update checks damage, dash and energy-switch input, drains
 * energy, and leaves for the stunned, dashing or falling agent. Each of those exits calls
 * ExitState first, which tears down what AddEnergySphere and ControlPlayer created. While the
 * state lasts, a sphere contact tops energy up to maximum, and the sphere's colour and pulse are
 * refreshed each tick from the player's energy mode.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Animation = BELRAVEL.Framework.Graphics.Animation;

namespace Game.Gameplay.Players
{
    /// <summary>
    /// Holds no per-player data: the state lives on the player in mState.mAbsorbing, mEnergySphere
    /// and mCurrentCue, so the one shared mInstance can serve any number of players.
    /// </summary>
    internal sealed class AbsorbingStateAgent : IStateAgent<Player>
    {
        //
        // Variables
        //

        private static readonly AbsorbingStateAgent mInstance = new AbsorbingStateAgent();

        //
        // Methods
        //

        private AbsorbingStateAgent()
        {
        }

        /// <summary>
        /// Assigning mStateAgent is what routes the next fixed-tick Update to this agent.
        /// </summary>
        public static void ControlPlayer(
            Player _player)
        {
            // player state
            //
            _player.mStateAgent = mInstance;
            // NoMovement stays set after leaving this state. PlayerManager.FixedTimeStepUpdate
            // clears it once ActionReEnabling allows, and DashingStateAgent clears it directly.
            _player.mActionDisabledFlags |= ActionDisabledFlags.NoMovement;

            // physics
            //
            var dynamicObject = _player.mDynamicObject;
            // Clearing the pending impulse, zeroing velocity and switching off gravity together
            // make the player hang in place. ExitState turns gravity back on but leaves velocity
            // at zero.
            dynamicObject.mImpulse.Clear();
            dynamicObject.mVelocity = Vector2.Zero;
            dynamicObject.mApplyGravity = false;

            // aniamtion
            //
            _player.mAnimationController = null;
            // Dropping the animation controller stops PlayerManager.Update from driving another
            // clip over the looping idle clip.
            _player.mAnimation.PlayClip((int)PlayerAnimations.Idle, true, 0.0f, 0.0f);

            // Must run before the first Update, which reads the sphere's collidable and scene
            // model.
            AddEnergySphere(_player);

            // Starts the pulse in its rising phase. AddEnergySphere gives the shield a power of 0,
            // so the power fades up from there.
            _player.mState.mAbsorbing.mBlendIn = true;

            // Kept in mCurrentCue so PlayerManager.Update can place it in 3D and ExitState can
            // stop it.
            _player.mCurrentCue = _player.Play3DCue("PlayerShield");
        }

        void IStateAgent<Player>.Update(
            Player _player,
            ref float _deltaTime)
        {
            // ExitState runs before StunnedStateAgent takes over, so the sphere, its collidable
            // and the shield sound are removed first.
            if (_player.PollForDamage() == true)
            {
                ExitState(_player);
                StunnedStateAgent.ControlPlayer(_player, 30.0f);

                return;
            }

            // True means a dash began and ExitState has already run, so nothing below may touch
            // the removed sphere.
            if (ProcessInput(_player) == true)
                return;

            _player.UpdateEnergy(
                ref _deltaTime,
                540,
                -1);

            var context = _player.mGameplayContext;
            // The state ends when energy reaches 0 or the absorb action is no longer held; the
            // player then falls with a 150 blend into the falling clip.
            if (_player.mEnergyPoints == 0 ||
                !context.Input.IsActionInBuffer(Actions.Absorb, _player.mType))
            {
                ExitState(_player);
                FallingStateAgent.ControlPlayer(_player, 150);

                return;
            }

            var world = context.GetWorld("Main");
            // A nonzero result means the sphere touched a type in its collides-with mask, which
            // UpdateEnergySphere keeps on the colour of the current energy mode. A hit sets energy
            // to Player.MaxEnergy and resets mEnergyUpdateDelta.
            int orbCollidedTypes = world.mDynamicsScene.GetCollidedWithTypes(_player.mEnergySphere.mCollidable);

            if (orbCollidedTypes != 0)
            {
                _player.mEnergyPoints = Player.MaxEnergy;
                _player.mEnergyUpdateDelta = 0;

                _player.Play3DCue("FullyCharged");
            }

            // Runs last, so an energy switch made in ProcessInput earlier this tick already
            // changes the sphere's colour and mask.
            UpdateEnergySphere(_player);
        }

        /// <summary>
        /// Pulses the shield's power between about 0.5 and 1.1 and recolours the shield by energy
        /// mode. The current power is read from the W of the first input.
        /// </summary>
        private static void UpdateEnergySphere(
            Player _player)
        {
            var attachedModel = _player.mEnergySphere;
            var sceneModel = attachedModel.mSceneModel as DynamicModel;
            Vector4[] materialInputs = sceneModel.GetMaterialBindingInputs(
                "ABShield",
                "Aiden_Shield");
            float power;
            if (_player.mState.mAbsorbing.mBlendIn == true)
            {
                // With amount 0.08, SmoothStep weights the move by 3·0.08²−2·0.08³ ≈ 0.018, so
                // from 0 the first tick gives about 0.022. The target 1.2 lies above the 1.1
                // switch point, so the rise always crosses it and flips to the falling phase.
                power = MathHelper.SmoothStep(materialInputs[0].W, 1.2f, 0.08f);
                _player.mState.mAbsorbing.mBlendIn = power < 1.1f;
            }
            else
            {
                // In the falling phase the weight is about 0.014 toward 0.4, so from 1.1 the next
                // value is about 1.090. The target 0.4 lies below the 0.5 switch point, so the
                // fall crosses it and the rise resumes.
                power = MathHelper.SmoothStep(materialInputs[0].W, 0.4f, 0.07f);
                _player.mState.mAbsorbing.mBlendIn = power < 0.5f;
            }

            // The ghost keeps zero colour and the empty collides-with mask set in AddEnergySphere;
            // only its power changes.
            if (_player.mType == PlayerTypes.Ghost)
            {
                materialInputs[0] = new Vector4(
                0.0f,
                0.0f,
                0.0f,
                power);
                
                return;
            }

            // Colour and mask are rewritten every tick so they follow SwitchEnergyMode at once.
            // The mask decides which energy type the GetCollidedWithTypes check in Update can
            // report.
            if (_player.mEnergyMode == EnergyMode.Red)
            {
                materialInputs[0] = new Vector4(
                        1.0f,
                        0.5f,
                        0.5f,
                        power);

                attachedModel.mCollidable.mCollidesWithTypes = (ushort)CollisionTypes.RedEnergy;
            }
            else
            {
                materialInputs[0] = new Vector4(
                        0.2f,
                        1.0f,
                        1.0f,
                        power);
                attachedModel.mCollidable.mCollidesWithTypes = (ushort)CollisionTypes.CyanEnergy;
            }
        }

        /// <summary>
        /// Builds the sphere in a fixed order: offset, transform from the player's dynamic object,
        /// Shield-type collidable on that transform, attachment, translucent model, and finally the
        /// handles stored on mEnergySphere for ExitState. PlayerManager.mShieldModel.mValue must
        /// already be loaded.
        /// </summary>
        private static void AddEnergySphere(
            Player _player)
        {
            var context = _player.mGameplayContext;
            var world = context.GetWorld("Main");
            var dynamicsScene = world.mDynamicsScene;
            var shieldModel = context.GetManager<PlayerManager>().mShieldModel.mValue;
            var attachedModel = _player.mEnergySphere;

            // initialize 'AttachedModel'
            //
            attachedModel.mOffset.mTranslation = new Vector3(0.0f, 2.0f, 0.0f);
            attachedModel.mOffset.mOrientation = Quaternion.Identity;
            attachedModel.mOffset.mScale = 2.8f;

            // Computes mTransformedObject before the collidable is created, because AddCollidable
            // takes its internal transform by reference.
            attachedModel.UpdateTransforms(_player.mDynamicObject);

            var orbTransformedObject = attachedModel.mTransformedObject;

            EnergyMode energyMode = _player.mEnergyMode;
            ushort collidesWithTypes;
            // Uses the same mode-to-mask choice that UpdateEnergySphere repeats each tick; the
            // ghost's mask is 0.
            if (_player.mType == PlayerTypes.Ghost)
                collidesWithTypes = 0;
            else if (energyMode == EnergyMode.Red)
                collidesWithTypes = (ushort)CollisionTypes.RedEnergy;
            else
                collidesWithTypes = (ushort)CollisionTypes.CyanEnergy;

            var collidable =
                dynamicsScene.AddCollidable(
                    (ushort)CollisionTypes.Shield,
                    collidesWithTypes,
                    CollisionResponseType.Bounce,
                    shieldModel.mCollisionPolygon,
                    ref orbTransformedObject.mInternalTransform);

            var collidableAttachment =
                dynamicsScene.AttachCollidable(
                    collidable,
                    orbTransformedObject);

            var sceneModel =
                world.mGraphicsScene.AddDynamicModel(
                    shieldModel.mModel,
                    shieldModel.mMeshPartNames,
                    shieldModel.mSkinned,
                    RenderOptions.Translucent,
                    orbTransformedObject,
                    ref shieldModel.mBoundingSphere);

            // set scene model for orb
            //
            sceneModel.ClearMaterials();

            // initial hue
            //
            if (_player.mType == PlayerTypes.Ghost)
            {
                // Each branch binds the material fresh after ClearMaterials and sets the first
                // input's W to 0, the value the blend-in starts from.
                sceneModel.BindMaterial(
                "ABShield",
                "Aiden_Shield")[0] = new Vector4(
                0.0f,
                0.0f,
                0.0f,
                0.0f);
            }
            else if(energyMode == EnergyMode.Red)
            {
                sceneModel.BindMaterial(
                "ABShield",
                "Aiden_Shield")[0] = new Vector4(
                1.0f,
                0.2f,
                0.2f,
                0.0f);
            }
            else
            {
                sceneModel.BindMaterial(
                "ABShield",
                "Aiden_Shield")[0] = new Vector4(
                0.2f,
                0.2f,
                1.0f,
                0.0f);
            }

            // set orb
            attachedModel.mIsActive = true;
            // mIsActive makes PlayerManager.PostSimulation keep moving the sphere with the player.
            attachedModel.mCollidable = collidable;
            attachedModel.mCollidableAttachment = collidableAttachment;
            attachedModel.mSceneModel = sceneModel;
        }

        /// <summary>
        /// Undoes ControlPlayer and AddEnergySphere. It must run exactly once per exit, before the
        /// next agent's ControlPlayer.
        /// </summary>
        private static void ExitState(
            Player _player)
        {
            _player.mDynamicObject.mApplyGravity = true;

            var world = _player.mGameplayContext.GetWorld("Main");
            var dynamicsScene = world.mDynamicsScene;

            var attachedModel = _player.mEnergySphere;
            attachedModel.mIsActive = false;

            // The attachment is detached before its collidable is removed, the reverse of the
            // order in which they were created.
            dynamicsScene.DetachCollidable(attachedModel.mCollidableAttachment);
            attachedModel.mCollidableAttachment = null;

            dynamicsScene.Remove(attachedModel.mCollidable);
            attachedModel.mCollidable = null;

            world.mGraphicsScene.Remove(attachedModel.mSceneModel as DynamicModel);
            attachedModel.mSceneModel = null;

            _player.mCurrentCue.Stop(AudioStopOptions.AsAuthored);
            _player.mCurrentCue = null;
        }

        /// <summary>
        /// Dash right wins over dash left when both are requested, and either one ends absorbing.
        /// Switching energy mode keeps the state and returns false.
        /// </summary>
        private static bool ProcessInput(
            Player _player)
        {
            // begin to dash
            //
            if (_player.ShouldPerformAction(Actions.DashRight) == true)
            {
                ExitState(_player);
                DashingStateAgent.ControlPlayer(
                    _player,
                    Actions.DashRight);

                return true;
            }
            else if (_player.ShouldPerformAction(Actions.DashLeft) == true)
            {
                ExitState(_player);
                DashingStateAgent.ControlPlayer(
                    _player,
                    Actions.DashLeft);

                return true;
            }

            // swap energy mode
            //
            if (_player.ShouldPerformAction(Actions.SwitchEnergyMode) == true)
                _player.SwitchEnergyMode();

            return false;
        }
    }
}
