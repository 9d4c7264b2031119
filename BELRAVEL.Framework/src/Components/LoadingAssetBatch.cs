using System.Collections.Generic;
using BELRAVEL.Content.Reading;

namespace BELRAVEL.Framework.Components
{
    // One batch of asset requests and the subscribers that build objects from them once loaded.
    public sealed class LoadingAssetBatch
    {
        public readonly AssetRequestBatch mAssetRequestBatch;
        public readonly List<ILoadCompleteSubscriber> mLoadCompleteSubscribers;

        public LoadingAssetBatch(AssetSession _assetSession)
        {
            mAssetRequestBatch = new AssetRequestBatch(_assetSession);
            mLoadCompleteSubscribers = new List<ILoadCompleteSubscriber>();
        }

        // True once every asset is loaded; the subscribers run, in the order added, on that call.
        public bool PollLoadingTask()
        {
            if (!mAssetRequestBatch.IsLoaded())
            {
                return false;
            }

            for (int iSubscriber = 0; iSubscriber < mLoadCompleteSubscribers.Count; ++iSubscriber)
            {
                mLoadCompleteSubscribers[iSubscriber].LoadComplete();
            }
            return true;
        }
    }
}
