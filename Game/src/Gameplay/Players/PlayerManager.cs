/*
 * Owns a fixed pool of two players and runs them each frame and each fixed tick. AddPlayer takes a
 * free slot, resets its fields and starts it falling; RemovePlayer drops its references and frees
 * the slot. Update does per-frame work, FixedTimeStepUpdate runs state agents with the delta from
 * SetFixedDeltaTime, and PostSimulation runs after physics. The query methods scan used slots for
 * players matching a PlayerTypes mask.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework;
using BELRAVEL.Framework.Graphics;
using Animation = BELRAVEL.Framework.Graphics.Animation;
using BELRAVEL.Framework.Worlds;


namespace Game.Gameplay.Players
{
    internal sealed partial class PlayerManager
    {
        //
        // Variables
        //

        public readonly GameplayContext mGameplayContext;

        /// <summary>
        /// Filled when the batch from RequestAssets loads. AbsorbingStateAgent.AddEnergySphere
        /// reads mValue, which is null until then.
        /// </summary>
        public readonly ReferenceObject<BELRAVELModel> mShieldModel;

        /// <summary>
        /// Two slots, each built by CreatePlayer; mUsedList marks the live ones, and every loop
        /// here skips the rest.
        /// </summary>
        private readonly PreAllocatedContainer<Player> mPlayers;

        /// <summary>
        /// Must be set through SetFixedDeltaTime before FixedTimeStepUpdate, or agents and timers
        /// run with 0. It is passed by ref to each agent, so any change an agent made would carry
        /// into the invisibility countdown and to the next player in the same tick.
        /// </summary>
        private float mFixedDeltaTime;

        //
        // Methods
        //

        public PlayerManager(GameplayContext _gameplayContext)
        {
            // set parameters
            //
            mGameplayContext = _gameplayContext;

            // initialize
            //
            mPlayers = new PreAllocatedContainer<Player>(
                CreatePlayer,
                2);
            mShieldModel = new ReferenceObject<BELRAVELModel>(null);
        }

        public void RequestAssets(AssetRequestBatch _assetRequestBatch)
        {
            _assetRequestBatch.AddItem(mShieldModel, @"Game.Content\Models\Aiden_Shield");
        }

        public void SetFixedDeltaTime(ref float _fixedDeltaTime)
        {
            mFixedDeltaTime = _fixedDeltaTime;
        }

        /// <summary>
        /// Removes every live player through RemovePlayer.
        /// </summary>
        public void Reset()
        {
            // remove all players
            //
            var players = mPlayers;
            var playerArray = players.mObjects;
            for (int i = 0; i < playerArray.Length; ++i)
                if (players.mUsedList[i] == true)
                    RemovePlayer(playerArray[i]);
        }

        public Player AddPlayer(
            PlayerTypes _type,
            DynamicModel _dynamicModel,
            Animation _animation,
            DynamicObject _dynamicObject,
            Collidable _collidable,
            CollidableAttachment _collidableAttachment)
        {
            // A pooled Player is reused, so each per-life field is reset below; values from the
            // slot's previous player would otherwise carry over.
            var player = mPlayers.GetFreeObject();

            // init variables
            //
            player.mSceneModel = _dynamicModel;
            player.mDynamicObject = _dynamicObject;
            player.mAnimation = _animation;
            player.mCollidable = _collidable;
            player.mCollidableAttachment = _collidableAttachment;
            player.mEnergyMode = EnergyMode.Blue;
            player.mEnergyPoints = 0;
            player.mEnergyUpdateDelta = 0;
            player.mForceKill = false;
            player.mAnimationController = null;
            player.mType = _type;
            player.mActionDisabledFlags = ActionDisabledFlags.None;
            player.mOrientationLerpData.mLerpAmount = 0;
            player.mOrientationLerpData.mTarget = Quaternion.Identity;
            // Both Y samplers are reset because FallingStateAgent decides landing from the
            // velocity sampler, and the slot may still hold old samples.
            player.mPositionYSampler.ResetToBigDelta();
            player.mVelocityYSampler.ResetToSmallDelta();
            player.mLifePoints = 1;
            // A value of 0 still passes the >= 0 check in FixedTimeStepUpdate. On the first tick
            // it goes negative, and UpdateCollisionTypes and UpdateMaterials run once more.
            player.mInvisibleTimeLeft = 0;
            player.UpdateCollisionTypes();
            player.UpdateMaterials();

            // start falling
            //
            FallingStateAgent.ControlPlayer(player, 0.0f);

            return player;
        }

        /// <summary>
        /// Clears the state agent, drops scene and physics references and stops any playing cue,
        /// then frees the slot by the player's mContainerIndex.
        /// </summary>
        public void RemovePlayer(Player _player)
        {
            // release references
            //
            _player.mStateAgent = null;
            _player.mSceneModel = null;
            _player.mDynamicObject = null;
            _player.mCollidable = null;
            _player.mCollidableAttachment = null;
            if (_player.mCurrentCue != null)
            {
                _player.mCurrentCue.Stop(AudioStopOptions.AsAuthored);
                _player.mCurrentCue = null;
            }

            // release container obejct
            //
            mPlayers.FreeObject(_player.mContainerIndex);
        }

        /// <summary>
        /// Runs after the physics step. It moves active energy and light spheres to the player's
        /// new transform and samples Y position and Y velocity for FallingStateAgent's landing
        /// check.
        /// </summary>
        public void PostSimulation()
        {
            // update attached models
            //
            var players = mPlayers;
            var playerArray = players.mObjects;
            unsafe
            {
                // Pins mUsedList so the loop reads the flags through a pointer, as in the other
                // per-player loops here.
                fixed (bool* playerUsedListPtr = players.mUsedList)
                {
                    for (int i = 0; i < playerArray.Length; ++i)
                    {
                        if (*(playerUsedListPtr + i) == false)
                            continue;

                        var player = playerArray[i];
                        var parentObject = player.mDynamicObject;

                        var energySphere = player.mEnergySphere;
                        if (energySphere.mIsActive == true)
                            energySphere.UpdateTransforms(parentObject);

                        var lightSphere = player.mLightSphere;
                        if (lightSphere.mIsActive == true)
                            lightSphere.UpdateTransforms(parentObject);

                        player.mPositionYSampler.AddSample(
                            ref parentObject.mInternalTransform.mTranslation.Y);
                        player.mVelocityYSampler.AddSample(
                            ref parentObject.mVelocity.Y);
                    }
                }
            }
        }

        public void Update(
            ref float _deltaTime)
        {
            // update players
            //
            var players = mPlayers;
            var playerArray = players.mObjects;
            unsafe
            {
                fixed (bool* playerUsedListPtr = players.mUsedList)
                {
                    for (int i = 0; i < playerArray.Length; ++i)
                    {
                        if (*(playerUsedListPtr + i) == false)
                            continue;

                        var player = playerArray[i];

                        // update animations
                        //
                        var animationController = player.mAnimationController;
                        // Runs per frame with the variable delta. The state agents shown set
                        // mAnimationController to null when they play a clip directly.
                        if (animationController != null)
                            animationController.Update(
                                player,
                                ref _deltaTime);

                        // update 3d cues
                        //
                        var cue = player.mCurrentCue;
                        // Cues started by state agents follow the player's display transform in
                        // the Main world.
                        if (cue != null)
                            mGameplayContext.Apply3DToCue(
                                cue,
                                "Main",
                                ref player.mDynamicObject.mDisplayTransform);
                    }
                }
            }

            // update ghost fade
            //
            {
                var ghost = GetPlayer(PlayerTypes.Ghost);
                if (ghost != null)
                {
                    var human = GetPlayer(PlayerTypes.Human);
                    if (human != null)
                    {
                        float distanceSquared;
                        Vector3.DistanceSquared(
                            ref ghost.mDynamicObject.mDisplayTransform.mTranslation,
                            ref human.mDynamicObject.mDisplayTransform.mTranslation,
                            out distanceSquared);

                        // Compared with the squared distance, so the fade covers about 3.87 units.
                        // Alpha is d²/15: 7.5 gives 0.5, and overlapping players give 0. Beyond
                        // that range the alpha stays at its last value.
                        float maxDistanceSquared = 15.0f;
                        if (distanceSquared < maxDistanceSquared)
                        {
                            var sceneModel = ghost.mSceneModel;
                            sceneModel.GetMaterialBindingInputs(
                                "Aiden",
                                "SkinnedColoredTransparent")[0] =
                                    new Vector4(
                                        0.0f,
                                        0.0f,
                                        0.0f,
                                        distanceSquared / maxDistanceSquared);
                        }
                    }
                }
            }
        }

        public void FixedTimeStepUpdate()
        {
            // update state agents
            //
            var players = mPlayers;
            var playerArray = players.mObjects;
            unsafe
            {
                fixed (bool* playerUsedListPtr = players.mUsedList)
                {
                    for (int i = 0; i < playerArray.Length; ++i)
                    {
                        if (*(playerUsedListPtr + i) == false)
                            continue;

                        var player = playerArray[i];

                        // state agent
                        //
                        var agent = player.mStateAgent;
                        // Agents get the fixed delta, not the frame delta, so timers such as the
                        // 120 dash minimum and the 400 crash time count fixed ticks.
                        if (agent != null)
                            agent.Update(
                                player,
                                ref mFixedDeltaTime);

                        // update invisible timmer
                        //
                        if (player.mInvisibleTimeLeft >= 0.0f)
                        {
                            // The countdown runs only while the value is non-negative, and it
                            // restores collision types and materials on the tick it drops below 0.
                            // After that the check stops it, so the restore happens once. For
                            // example, 30 with a delta of 16 gives 14, then -2 and the restore.
                            player.mInvisibleTimeLeft -= mFixedDeltaTime;
                            if (player.mInvisibleTimeLeft < 0.0f)
                            {
                                player.UpdateCollisionTypes();
                                player.UpdateMaterials();
                            }
                        }

                        // orientation lerping
                        //
                        var parentObject = player.mDynamicObject;
                        // Moves the orientation a mLerpAmount fraction toward mTarget each tick.
                        // An amount of 0, as AddPlayer sets, keeps the orientation where it is.
                        Quaternion.Lerp(
                            ref parentObject.mInternalTransform.mOrientation,
                            ref player.mOrientationLerpData.mTarget,
                            player.mOrientationLerpData.mLerpAmount,
                            out parentObject.mInternalTransform.mOrientation);

                        // re-enable disabled actions
                        //
                        for (int j = 1, bitMask = 1 << 1;
                             j < (int)Actions.ActionsEnd;
                             ++j, bitMask = bitMask << 1)
                        {
                            // Bit j matches action index j, the same 1 << action layout
                            // DashingStateAgent uses, and index 0 is never checked. A set bit is
                            // cleared only when ActionReEnabling.ShouldReEnableAction agrees.
                            bool actionDisabled = ((ushort)player.mActionDisabledFlags & (ushort)bitMask) != 0;
                            if (actionDisabled == true)
                            {
                                // re-enable the action if conditions for the action apply
                                //
                                if (ActionReEnabling.ShouldReEnableAction((Actions)j, player) == true)
                                    player.mActionDisabledFlags = (ActionDisabledFlags)
                                        (ushort)((ushort)player.mActionDisabledFlags & ~(ushort)bitMask);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Death is signalled by a null state agent on the human. A human must be in the pool,
        /// since GetPlayer returns null otherwise.
        /// </summary>
        public bool IsHumanPlayerDead()
        {
            return
                GetPlayer(PlayerTypes.Human).mStateAgent == null;
        }

        /// <summary>
        /// Filters by the PlayerTypes mask, then by a box test on X and Y only, then picks the
        /// smallest 3D squared distance to _point. The strict comparison keeps the lower slot on a
        /// tie, and the result is null if no player passes.
        /// </summary>
        public Player GetClosestPlayerInRange(
            ref Vector3 _point,
            ref BoundingBox2D _boundingBox,
            PlayerTypes _playerTypes)
        {
            var closestPlayer = (Player)null;
            var closestDistanceSquared = float.MaxValue;

            // find the closest player in range
            //
            var players = mPlayers;
            var playerArray = players.mObjects;
            unsafe
            {
                fixed (bool* playerUsedListPtr = players.mUsedList)
                {
                    for (int i = 0; i < playerArray.Length; ++i)
                    {
                        if (*(playerUsedListPtr + i) == false)
                            continue;

                        var player = playerArray[i];
                        if ((player.mType & _playerTypes) == 0)
                            continue;

                        var dynamicObject = player.mDynamicObject;
                        bool isInRange = BELRAVELUtil.Contains(
                            ref _boundingBox,
                            ref dynamicObject.mInternalTransform.mTranslation.X,
                            ref dynamicObject.mInternalTransform.mTranslation.Y);
                        if (isInRange == false)
                            continue;

                        float distanceSquared;
                        Vector3.DistanceSquared(
                            ref _point,
                            ref dynamicObject.mInternalTransform.mTranslation,
                            out distanceSquared);

                        if (distanceSquared < closestDistanceSquared)
                        {
                            closestPlayer = player;
                            closestDistanceSquared = distanceSquared;
                        }
                    }
                }
            }

            return
                closestPlayer;
        }

        /// <summary>
        /// Works like GetClosestPlayerInRange without the box; _closestDistanceSquared stays
        /// float.MaxValue when no player matches.
        /// </summary>
        public Player GetClosestPlayer(
            ref Vector3 _point,
            PlayerTypes _playerTypes,
            out float _closestDistanceSquared)
        {
            var closestPlayer = (Player)null;
            _closestDistanceSquared = float.MaxValue;

            var players = mPlayers;
            var playerArray = players.mObjects;
            unsafe
            {
                fixed (bool* playerUsedListPtr = players.mUsedList)
                {
                    for (int i = 0; i < playerArray.Length; ++i)
                    {
                        if (*(playerUsedListPtr + i) == false)
                            continue;

                        var player = playerArray[i];
                        if ((player.mType & _playerTypes) == 0)
                            continue;

                        float distanceSquared;
                        Vector3.DistanceSquared(
                            ref _point,
                            ref player.mDynamicObject.mInternalTransform.mTranslation,
                            out distanceSquared);

                        if (distanceSquared < _closestDistanceSquared)
                        {
                            closestPlayer = player;
                            _closestDistanceSquared = distanceSquared;
                        }
                    }
                }
            }

            return
                closestPlayer;
        }

        /// <summary>
        /// Returns the first live player of the given type flags, or null.
        /// </summary>
        public Player GetPlayer(PlayerTypes _playerTypes)
        {
            var players = mPlayers;
            var playerArray = players.mObjects;
            // Slot order decides: with a mask covering both types, the player at the lower index
            // is returned.
            for (int i = 0; i < playerArray.Length; ++i)
                if (players.mUsedList[i] == true && (playerArray[i].mType & _playerTypes) != 0)
                    return playerArray[i];

            return
                null;
        }

        /// <summary>
        /// Factory the pool calls to build each slot, passing the slot index to the Player
        /// constructor; RemovePlayer frees slots by mContainerIndex.
        /// </summary>
        private Player CreatePlayer(ushort _containerIndex)
        {
            return
                new Player(mGameplayContext, _containerIndex);
        }
    }
}
