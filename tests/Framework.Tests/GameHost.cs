/*
 * Runs a game on its own thread and lets tests run code inside its frames. RunUntil queues a step
 * with a completion source and waits on it; HostedGame.Update peeks the head step after each base
 * update. A step stays at the head, running once a frame, until it returns true or throws; then
 * its completion source is set and the step is dequeued. The constructor waits on a first step
 * that only signals start-up, and Dispose queues an Exit step and then joins the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using BELRAVEL;
using BELRAVEL.Framework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Framework.Tests
{
	/// <summary>
	/// One BELRAVELGame running on its own thread (content from ContentBuilder beside the tests).
	/// A test hands it a step that runs on the game's thread after each Update until it returns true.
	/// </summary>
	public sealed class GameHost : IDisposable
	{
		private readonly ConcurrentQueue<(Func<bool> mStep, TaskCompletionSource mDone)> mSteps = new();
		private readonly Thread mThread;
		private HostedGame mGame;
		/// <summary>
		/// Set by the update factory handed to the base constructor, so tests can reach the game's
		/// coworker thread.
		/// </summary>
		public ThreadWorker mThreadCoworker;

		public GameHost()
		{
			TaskCompletionSource started = new TaskCompletionSource();
			mThread = new Thread( () =>
			{
				using( mGame = new HostedGame( this ) )
				{
					// This step completes at the first Update, so the constructor's wait ends once
					// frames are running.
					mSteps.Enqueue( ( () => true, started ) );
					mGame.Run();
				}
			} );
			mThread.Start();
			Assert.True( started.Task.Wait( TimeSpan.FromSeconds( 60 ) ), "game did not start" );
		}

		public GraphicsDevice GraphicsDevice { get { return mGame.GraphicsDevice; } }

		public void RunUntil( Func<bool> _step, int _seconds = 60 )
		{
			TaskCompletionSource done = new TaskCompletionSource();
			mSteps.Enqueue( ( _step, done ) );
			// A faulted step makes Wait throw its exception here; on timeout the assert fails but
			// the step stays queued.
			Assert.True( done.Task.Wait( TimeSpan.FromSeconds( _seconds ) ), "step did not finish" );
		}

		public void Dispose()
		{
			mSteps.Enqueue( ( () => { mGame.Exit(); return true; }, new TaskCompletionSource() ) );
			// The Exit step's completion is never awaited; the join gives up after 30 s.
			mThread.Join( TimeSpan.FromSeconds( 30 ) );
		}

		private sealed class HostedGame : BELRAVELGame
		{
			private readonly GameHost mHost;

			public HostedGame( GameHost _host )
				: base( ( _game, _device, _coworker, _arguments ) => new IdleUpdate( _device, _host.mThreadCoworker = _coworker ),
					new BELRAVELSettings { mBackBufferWidth = 320, mBackBufferHeight = 240, mWorkBufferWidth = 320,
						mWorkBufferHeight = 240, mLightMapSize = 128 },
					AppContext.BaseDirectory, new string[0] )
			{
				mHost = _host;
			}

			protected override void Update( GameTime _gameTime )
			{
				base.Update( _gameTime );
				// The step is peeked, not dequeued, so it repeats each frame until it finishes.
				if( mHost.mSteps.TryPeek( out var step ) )
				{
					try
					{
						if( !step.mStep() ) return;
						step.mDone.SetResult();
					}
					catch( Exception e )
					{
						step.mDone.SetException( e );
					}
					mHost.mSteps.TryDequeue( out _ );
				}
			}
		}

		private sealed class IdleUpdate : GameUpdate
		{
			public IdleUpdate( GraphicsDevice _device, ThreadWorker _coworker ) : base( _device, _coworker ) { }
			/// <summary>
			/// The game update does no work of its own, so each frame only runs the base game and
			/// the queued steps.
			/// </summary>
			public override void Execute() { }
			protected override void Dispose( bool _disposing ) { }
		}
	}

	[CollectionDefinition( "Game" )]
	public sealed class GameCollection : ICollectionFixture<GameHost> { }
}
