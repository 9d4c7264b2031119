/*
 * Abstract unit of per-frame work that subclasses implement through Execute and Dispose(bool). It
 * keeps the graphics device and thread worker given at construction, a game time that callers set
 * through SetGameTime, and an exit flag that subclasses raise and callers poll with ShouldExit.
 */
using BELRAVEL.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace BELRAVEL.Framework
{
	public abstract class GameUpdate : ITask, IDisposable
	{
		public readonly GraphicsDevice mGraphicsDevice;
		public readonly ThreadWorker mThreadCoworker;

		protected GameTime mGameTime;
		protected bool mExit;

		protected GameUpdate( GraphicsDevice _graphicsDevice, ThreadWorker _threadCoworker )
		{
			mGraphicsDevice = _graphicsDevice;
			mThreadCoworker = _threadCoworker;
			mExit = false;
		}

		public bool ShouldExit()
		{
			return mExit;
		}

		public void SetGameTime( GameTime _gameTime )
		{
			mGameTime = _gameTime;
		}

		#region Dispose
		protected abstract void Dispose( bool _disposing );

		public void Dispose()
		{
			Dispose( true );
			// Cleanup already ran with Dispose(true), so the finalizer's Dispose(false) path is
			// skipped.
			GC.SuppressFinalize( this );
		}

		~GameUpdate()
		{
			Dispose( false );
		}
		#endregion

		public abstract void Execute();
	}
}
