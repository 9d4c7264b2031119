/*
 * Loads the outro world without blocking. Activate reads the world definition, builds
 * mParent.mWorld in a fresh asset session and starts its asset requests. Update then polls each
 * frame until loading ends, attaches the outro camera, enables rendering and moves to
 * OutroStoryBatteryFullState.
 */
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Worlds;

namespace Game.OutroStory
{
    internal sealed class OutroStoryLoadingState : GameState<OutroStoryState>
    {
        public OutroStoryLoadingState(OutroStoryState _parent)
            : base(_parent)
        {
        }

        public override void Activate()
        {
            AssetManager assetManager = Singleton<AssetManager>.GetInstance();

            WorldDefinition worldDefinition;
            using (var stream = assetManager.OpenAsset(@"Game.Content\Worlds\Congratulations.wld"))
            {
                worldDefinition = WorldDefinition.LoadFromXml(stream);
            }

            MainState mainState = mParent.mParent;
            
            // A fresh session ties all outro assets to one handle, which OutroStoryState.Dispose
            // frees through mWorld.mAssetSession.
            AssetSession newSession = assetManager.GetNewSession();
            mParent.mWorld = new World(
                mainState.mGraphicsDevice, mainState.mThreadCoworker, newSession,
                ref worldDefinition.mGraphicsSceneParams,
                ref worldDefinition.mDynamicsSceneParams,
                ref worldDefinition.mSpacePartitionParams);

            World.CreateAssetRequestsFromDefinition(
                mParent.mWorld,
                worldDefinition);

            assetManager.FlushRequestBatches(newSession);
        }

        public override GameState<OutroStoryState> Update(ref float _deltaTime)
        {
            // Update depends on Activate having created mParent.mWorld.
            World world = mParent.mWorld;

            if (world.IsLoading())
            {
                world.PollLoading();
            }
            else
            {
                world.mGraphicsScene.mCamera = mParent.mFollowXCamera;
                world.mGraphicsScene.mRenderEnabled = true;

                return new OutroStoryBatteryFullState(mParent);
            }

            return this;
        }
    }
}
