/*
 * Gives the human player a glowing sphere that follows them through the dark level. RequestAssets
 * queues the sphere model into an empty holder. ProcessAfterLoad reads that holder, so it must run
 * after the batch has loaded. It then sets up the player's light-sphere slot and registers the
 * model with the main world's graphics scene. Finally it binds a point-light material whose alpha
 * is derived from the sphere's display scale.
 */
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
using Game.Gameplay.Players;

namespace Game.Level
{
    internal sealed class DarkWorldProcessor : LevelWorldProcessor
    {
        /// <summary>
        /// Starts empty and is filled by the asset batch; only ProcessAfterLoad reads the loaded
        /// value.
        /// </summary>
        private ReferenceObject<BELRAVELModel> mSphereModel;

        public DarkWorldProcessor(GameplayContext _gameplayContext)
            : base(_gameplayContext)
        {
            mSphereModel = new ReferenceObject<BELRAVELModel>(null);
        }

        public override void RequestAssets(AssetRequestBatch _assetRequestBatch)
        {
            _assetRequestBatch.AddItem(mSphereModel, "Game.Content\\Models\\Sphere");
        }

        public override void ProcessAfterLoad()
        {
            base.ProcessAfterLoad();

            BELRAVELModel sphereModel = mSphereModel.mValue;

            World mainWorld = mGameplayContext.GetWorld("Main");
            Player player = mGameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
            AttachedModel lightSphere = player.mLightSphere;

            // The offset is relative to the player: five units up, no rotation, and a scale of 9
            // that also feeds the light's alpha below.
            lightSphere.mOffset.mTranslation = new Vector3(0, 5, 0);
            lightSphere.mOffset.mOrientation = Quaternion.Identity;
            lightSphere.mOffset.mScale = 9f;

            // The transforms must be computed before the material is set, because the display
            // scale read below comes from them.
            lightSphere.UpdateTransforms(player.mDynamicObject);
            TransformedObject lightSphereTransform = lightSphere.mTransformedObject;

            // NoFrustumCulling is requested, so the sphere is not dropped by view culling when its
            // bounding sphere leaves the view.
            DynamicModel lightSphereModel = mainWorld.mGraphicsScene.AddDynamicModel(sphereModel.mModel,
                                                                                     sphereModel.mMeshPartNames,
                                                                                     sphereModel.mSkinned,
                                                                                     RenderOptions.NoFrustumCulling,
                                                                                     lightSphereTransform,
                                                                                     ref sphereModel.mBoundingSphere);

            // After clearing, "PointLight" on the "Sphere" part is the only bound material, and
            // the ref local writes straight into its first parameter slot.
            lightSphereModel.ClearMaterials();
            ref Vector4 lightColor = ref lightSphereModel.BindMaterial("Sphere", "PointLight")[0];
            // Alpha is the display scale times 0.8. With the offset scale of 9 and a player scale
            // of 1, alpha is 9 × 0.8 = 7.2.
            lightColor = new Vector4(1f, 1f, 1f, lightSphereTransform.mDisplayTransform.mScale*0.8f);

            // The slot is flagged active only once its scene model is stored.
            lightSphere.mSceneModel = lightSphereModel;
            lightSphere.mIsActive = true;
        }
    }
}
