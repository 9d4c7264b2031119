/*
 * Pairs a world definition with the World built from it, so asset requests can be made later from
 * the stored definition. Create reads the definition from the asset URL and builds the world in
 * the caller's asset session without requesting any assets. CreateAssetRequests then requests
 * them, adding the extra material library URLs. Flushing the requests is left to the caller.
 */
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Framework.Worlds;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
    internal sealed class WorldLayer
    {
        public readonly WorldDefinition mDefinition;
        public readonly World mWorld;

        private WorldLayer(WorldDefinition _worldDefinition, World _world)
        {
            mDefinition = _worldDefinition;
            mWorld = _world;
        }

        public void CreateAssetRequests(List<string> _extraMaterialLibraryUrls)
        {
            World.CreateAssetRequestsFromDefinition(mWorld, mDefinition, _extraMaterialLibraryUrls);
        }

        public static WorldLayer Create(string _worldUrl, GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker, AssetSession _assetSession)
        {
            WorldDefinition worldDefinition;
            using (var stream = Singleton<AssetManager>.GetInstance().OpenAsset(_worldUrl))
            {
                worldDefinition = WorldDefinition.LoadFromXml(stream);
            }

            var world = new World(
                _graphicsDevice, _threadCoworker, _assetSession,
                ref worldDefinition.mGraphicsSceneParams,
                ref worldDefinition.mDynamicsSceneParams,
                ref worldDefinition.mSpacePartitionParams);

            return new WorldLayer(worldDefinition, world);
        }
    }
}
