using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace BELRAVEL.Content.Reading
{
	/// <summary>
	/// Loads content into sessions: each session is its own ContentManager cache, so freeing it
	/// disposes what it loaded. Request batches load on the loading ThreadWorker.
	/// </summary>
	public sealed class AssetManager : ContentManager
	{
		public readonly ThreadWorker mThreadWorker;

		private readonly Dictionary<AssetSession, ContentManager> mSessionContents;
		private readonly List<AssetRequestBatch> mPendingBatches;
		private readonly List<ContentManager> mFreedContents = new List<ContentManager>();
		private int mActiveBatchCount;

		public AssetManager(ThreadWorker _threadWorker, IServiceProvider _serviceProvider)
			: base(_serviceProvider)
		{
			mThreadWorker = _threadWorker;
			mSessionContents = new Dictionary<AssetSession, ContentManager>();
			mPendingBatches = new List<AssetRequestBatch>();
		}

		public static AssetManager GetInstance()
		{
			return Singleton<AssetManager>.GetInstance();
		}

		/// <summary>
		/// Loads at once on the calling thread; a url already loaded in the session gives the same
		/// instance. Backslashes in the url are folder separators on every platform.
		/// </summary>
		public T Load<T>(string _url, AssetSession _session)
		{
			return GetSessionContent(_session).Load<T>(_url.Replace('\\', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Opens a raw file (name with extension) relative to RootDirectory, as ContentManager
		/// opens its .xnb files: a relative root is taken from the application's base directory.
		/// </summary>
		public Stream OpenAsset(string _url)
		{
			string path = Path.Combine(RootDirectory, _url.Replace('\\', Path.DirectorySeparatorChar));
			return Path.IsPathRooted(path) ? File.OpenRead(path) : TitleContainer.OpenStream(path);
		}

		public AssetSession GetNewSession()
		{
			return new AssetSession();
		}

		public void FreeSession(AssetSession _session)
		{
			ContentManager content;
			lock (mSessionContents)
			{
				if (!mSessionContents.Remove(_session, out content))
					return;
			}
			// The frame being drawn may still use the session's assets: they are disposed by the
			// next DisposeFreedSessions, which the game calls before its next update.
			lock (mFreedContents)
				mFreedContents.Add(content);
		}

		public void DisposeFreedSessions()
		{
			lock (mFreedContents)
			{
				foreach (ContentManager content in mFreedContents)
					content.Dispose();
				mFreedContents.Clear();
			}
		}

		/// <summary>
		/// The batch waits until FlushRequestBatches is called for its session.
		/// </summary>
		public void AddRequestBatch(AssetRequestBatch _batch)
		{
			lock (mPendingBatches)
				mPendingBatches.Add(_batch);
		}

		public void FlushRequestBatches(AssetSession _session)
		{
			lock (mPendingBatches)
			{
				for (int i = 0; i < mPendingBatches.Count; )
				{
					AssetRequestBatch batch = mPendingBatches[i];
					if (batch.mSession != _session)
					{
						++i;
						continue;
					}
					mPendingBatches.RemoveAt(i);
					Interlocked.Increment(ref mActiveBatchCount);
					mThreadWorker.EnqueueTask(new LoadBatchTask(this, batch));
				}
			}
		}

		/// <summary>
		/// True while flushed batches are still loading on the loading thread.
		/// </summary>
		public bool IsLoadingActive()
		{
			return Volatile.Read(ref mActiveBatchCount) > 0;
		}

		public override void Unload()
		{
			lock (mSessionContents)
			{
				foreach (ContentManager content in mSessionContents.Values)
					content.Dispose();
				mSessionContents.Clear();
			}
			DisposeFreedSessions();
			base.Unload();
		}

		private ContentManager GetSessionContent(AssetSession _session)
		{
			lock (mSessionContents)
			{
				ContentManager content;
				if (!mSessionContents.TryGetValue(_session, out content))
				{
					content = new ContentManager(ServiceProvider, RootDirectory);
					mSessionContents.Add(_session, content);
				}
				return content;
			}
		}

		private sealed class LoadBatchTask : ITask
		{
			private readonly AssetManager mAssetManager;
			private readonly AssetRequestBatch mBatch;

			public LoadBatchTask(AssetManager _assetManager, AssetRequestBatch _batch)
			{
				mAssetManager = _assetManager;
				mBatch = _batch;
			}

			void ITask.Execute()
			{
				mBatch.Load(mAssetManager);
				Interlocked.Decrement(ref mAssetManager.mActiveBatchCount);
			}
		}
	}
}
