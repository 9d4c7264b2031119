/*
 * Checks two core utilities. The first test checks that a ThreadWorker runs queued tasks in the
 * order they were queued and that Synchronize blocks until they finish. The second checks that a
 * PreAllocatedContainer hands a freed slot's object out again.
 */
using System.Collections.Generic;
using System.Threading;
using BELRAVEL;
using Xunit;

namespace Core.Tests
{
    public class CoreTests
    {
        private sealed class RecordTask : ITask
        {
            private readonly List< int > mLog;
            private readonly int mValue;

            public RecordTask( List< int > _log, int _value )
            {
                mLog = _log;
                mValue = _value;
            }

            void ITask.Execute()
            {
                // The delay makes the five tasks take about 100 ms in all, so a Synchronize that
                // returned early would leave the log short.
                Thread.Sleep( 20 );
                mLog.Add( mValue );
            }
        }

        [Fact]
        public void ThreadWorkerRunsTasksInOrderAndSynchronizeWaitsForThem()
        {
            List< int > log = new List< int >();
            using ( ThreadWorker worker = new ThreadWorker( ProfileThreadType.LoadingThread ) )
            {
                for ( int index = 0; index < 5; ++index )
                {
                    worker.EnqueueTask( new RecordTask( log, index ) );
                }
                // The log is a plain List filled on the worker thread, so it is read only after
                // Synchronize returns.
                worker.Synchronize();
                Assert.Equal( new[] { 0, 1, 2, 3, 4 }, log );
            }
        }

        private sealed class Pooled : ContainedObject
        {
            public Pooled( ushort _index ) : base( _index ) { }
        }

        [Fact]
        public void PreAllocatedContainerHandsOutFreedObjectAgain()
        {
            // Capacity 2; the factory is given each slot's index, which the object keeps as
            // mContainerIndex.
            PreAllocatedContainer< Pooled > container = new PreAllocatedContainer< Pooled >( index => new Pooled( index ), 2 );
            Pooled first = container.GetFreeObject();
            Pooled second = container.GetFreeObject();
            Assert.NotSame( first, second );
            Assert.True( container.IsFull() );

            // Freeing by index clears the slot's used flag; the next request returns the same
            // instance, not a new one.
            container.FreeObject( first.mContainerIndex );
            Assert.False( container.mUsedList[ first.mContainerIndex ] );
            Assert.Same( first, container.GetFreeObject() );
            Assert.Equal( 2, container.GetUsedCount() );
        }
    }
}
