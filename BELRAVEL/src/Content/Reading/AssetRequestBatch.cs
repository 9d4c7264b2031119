using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Content.Reading
{
	/// <summary>
	/// Asset requests of one session that load together on the loading thread, once the asset
	/// manager is given the batch and its session is flushed.
	/// </summary>
	public sealed class AssetRequestBatch
	{
		// MonoGame DesktopGL runs the GL work other threads queue (textures, vertex and index
		// buffers) on its main thread between frames; a main thread that waits for a batch in a
		// loop runs it here, or the loading thread would wait for it forever.
		private static readonly Type sThreading = typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading");
		private static readonly Func<bool> sIsOnUIThread = sThreading.GetMethod("IsOnUIThread").CreateDelegate<Func<bool>>();
		private static readonly Action sRunUIThreadActions = sThreading.GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic).CreateDelegate<Action>();

		internal readonly AssetSession mSession;
		private readonly List<Request> mRequests;

		public AssetRequestBatch(AssetSession _session)
		{
			mSession = _session;
			mRequests = new List<Request>();
		}

		public void AddItem<T>(ReferenceObject<T> _reference, string _url)
		{
			mRequests.Add(new Request<T>(_reference, _url));
		}

		/// <summary>
		/// True once every request's reference holds its asset.
		/// </summary>
		public bool IsLoaded()
		{
			if (sIsOnUIThread())
				sRunUIThreadActions();

			for (int i = 0; i < mRequests.Count; ++i)
			{
				if (!mRequests[i].IsLoaded())
					return false;
			}
			return true;
		}

		internal void Load(AssetManager _assetManager)
		{
			for (int i = 0; i < mRequests.Count; ++i)
				mRequests[i].Load(_assetManager, mSession);
		}

		private abstract class Request
		{
			public abstract bool IsLoaded();
			public abstract void Load(AssetManager _assetManager, AssetSession _session);
		}

		private sealed class Request<T> : Request
		{
			private readonly ReferenceObject<T> mReference;
			private readonly string mUrl;

			public Request(ReferenceObject<T> _reference, string _url)
			{
				mReference = _reference;
				mUrl = _url;
			}

			public override bool IsLoaded()
			{
				return mReference.mValue != null;
			}

			public override void Load(AssetManager _assetManager, AssetSession _session)
			{
				mReference.mValue = _assetManager.Load<T>(mUrl, _session);
			}
		}
	}
}
