/*
 * Turns the tags on the "Main" world layer's models into gameplay objects after a world loads,
 * then aims the cameras at the player. ProcessAfterLoad runs ProcessTags first, which parses each
 * non-empty static and dynamic model tag into a function name and arguments. These go to virtual
 * handlers: subclasses handle their own names and pass the rest to the base, where an unknown name
 * throws NotSupportedException. The camera setup depends on the "Player" tag having added the
 * human player.
 */
using System;
using System.Collections.Generic;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Microsoft.Xna.Framework;

namespace Game
{
    internal abstract class WorldProcessor
    {
        protected readonly GameplayContext mGameplayContext;

        #region Constructors

        public WorldProcessor(GameplayContext _gameplayContext)
        {
            this.mGameplayContext = _gameplayContext;
        }

        #endregion

        /// <summary>
        /// Does nothing unless overridden.
        /// </summary>
        public virtual void RequestAssets(AssetRequestBatch _assetRequestBatch) { }

        public virtual void ProcessAfterLoad()
        {
            // Tags must be processed first, because the "Player" dynamic tag is what adds the
            // human player that is fetched below.
            this.ProcessTags();

            GameplayContext gameplayContext = this.mGameplayContext;
            Player player = gameplayContext.GetManager<PlayerManager>().GetPlayer(
                PlayerTypes.Human);
            DynamicObject playerDynamicObject = player.mDynamicObject;

            FollowXCamera followXCamera = gameplayContext.mFollowXCamera;
            Vector3 playerPosition = playerDynamicObject.mInternalTransform.mTranslation;
            // Starts the follow camera 10 units above and 30 behind the player; for example, a
            // player at (5, 0, 0) puts the camera at (5, 10, 30). The camera then follows with an
            // offset of (0, 4, 16).
            followXCamera.mPosition = new Vector3(playerPosition.X, playerPosition.Y + 10.0f,
                playerPosition.Z + 30.0f);
            followXCamera.mOrientation = Quaternion.Identity;
            followXCamera.mFollowTarget = playerDynamicObject;
            followXCamera.mTargetOffset = new Vector3(0.0f, 4.0f,
                16.0f);

            gameplayContext.GetWorld("Main").mGraphicsScene.mCamera =
                gameplayContext.mShakeCamera;
            gameplayContext.GetWorld("Background").mGraphicsScene.mCamera =
                new BackgroundCamera(gameplayContext.mFollowXCamera);
        }

        #region Utilities

        protected void ProcessTags()
        {
            // One dictionary is reused for every tag. It is cleared before each ParseTag call, so
            // arguments from one tag never carry into the next.
            Dictionary<string, string> argumentDictionary = new Dictionary<string, string>();

            // Process static tags
            WorldDefinition worldDefinition = this.mGameplayContext.GetWorldLayer(
                "Main").mDefinition;
            World gameWorld = this.mGameplayContext.GetWorld("Main");

            List<StaticModelDefinition> staticModels = worldDefinition.mStaticModels;

            for (int i = 0; i < staticModels.Count; i++)
            {
                StaticModelDefinition staticModel = staticModels[i];
                string tag = staticModel.mTag;

                if (!String.IsNullOrEmpty(tag))
                {
                    argumentDictionary.Clear();
                    // The world model is found by the definition's identifier; a definition with
                    // no matching world model makes the indexer throw.
                    this.ProcessStaticModelTag(gameWorld.mWorldStaticModels[
                        staticModel.mIdentifier], World.ParseTag(tag, argumentDictionary),
                        argumentDictionary);
                }
            }

            // Process dynamic tags
            List<DynamicModelDefinition> dynamicModels = worldDefinition.mDynamicModels;

            for (int i = 0; i < dynamicModels.Count; i++)
            {
                DynamicModelDefinition dynamicModel = dynamicModels[i];
                string tag = dynamicModel.mTag;

                if (!String.IsNullOrEmpty(tag))
                {
                    argumentDictionary.Clear();
                    this.ProcessDynamicModelTag(gameWorld.mWorldDynamicModels[
                        dynamicModel.mIdentifier], World.ParseTag(tag, argumentDictionary),
                        argumentDictionary);
                }
            }
        }

        protected virtual void ProcessStaticModelTag(WorldStaticModel _staticModel,
            string _functionName, Dictionary<string, string> _argumentDictionary)
        {
            if (String.Equals(_functionName, "PlayAnim"))
            {
                // Each tagged model gets its own random value in [0, 1) from the shared generator
                // as the third argument, and the clip name comes from the "anim" argument.
                _staticModel.mAnimation.PlayClip(_argumentDictionary["anim"], true,
                    (float)WorldProcessor.mRandom.NextDouble(), 1.0f);
                return;
            }

            throw new NotSupportedException(_functionName);
        }

        protected virtual void ProcessDynamicModelTag(WorldDynamicModel _dynamicModel,
            string _functionName, Dictionary<string, string> _argumentDictionary)
        {
            if (String.Equals(_functionName, "Player"))
            {
                this.mGameplayContext.GetManager<PlayerManager>().AddPlayer(PlayerTypes.Human,
                    _dynamicModel.mDynamicModel, _dynamicModel.mAnimation,
                    _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                    _dynamicModel.mCollidableAttachment);
                return;
            }

            throw new NotSupportedException(_functionName);
        }

        #endregion

        /// <summary>
        /// Shared by all processors, so values differ across models and worlds.
        /// </summary>
        protected static Random mRandom = new Random();
    }
}
