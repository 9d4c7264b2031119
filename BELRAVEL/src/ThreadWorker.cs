/*
 * Runs queued work on one background thread. EnqueueTask adds a task under the queue's lock, Run
 * takes tasks one at a time in FIFO order, and Synchronize blocks until the tasks queued so far
 * have finished. All three share the queue's monitor, and the enqueued and completed counters tell
 * Synchronize when to return.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BELRAVEL
{
    public interface ITask
    {
        void Execute();
    }

    /// <summary>
    /// One background thread that runs queued tasks in order. Synchronize waits until every task
    /// queued before the call has run.
    /// </summary>
    public sealed class ThreadWorker : IDisposable
    {
        private readonly Queue< ITask > mTasks = new Queue< ITask >();
        private readonly Thread         mThread;
        /// <summary>
        /// Both counters change only under the queue lock.
        /// </summary>
        private Int64                   mEnqueuedCount;
        private Int64                   mCompletedCount;
        private Boolean                 mIsDisposed;

        public ThreadWorker( ProfileThreadType _threadType )
        {
            mThread = new Thread( Run );
            mThread.Name = _threadType.ToString();
            mThread.IsBackground = true;
            mThread.Start();
        }

        public void EnqueueTask( ITask _task )
        {
            lock ( mTasks )
            {
                mTasks.Enqueue( _task );
                ++mEnqueuedCount;
                Monitor.PulseAll( mTasks );
            }
        }

        public void Synchronize()
        {
            lock ( mTasks )
            {
                // Snapshot of the count, so tasks queued after this call do not extend the wait.
                // One thread runs the tasks in order, so reaching the snapshot means every earlier
                // task has run: with 5 queued and 3 done, it waits for 2 more.
                Int64 target = mEnqueuedCount;

                while ( mCompletedCount < target )
                {
                    Monitor.Wait( mTasks );
                }
            }
        }

        /// <summary>
        /// Lets the running task finish, drops the rest and ends the thread.
        /// </summary>
        public void Dispose()
        {
            lock ( mTasks )
            {
                mIsDisposed = true;
                Monitor.PulseAll( mTasks );
            }

            mThread.Join();
        }

        private void Run()
        {
            while ( true )
            {
                ITask task;

                lock ( mTasks )
                {
                    while ( mTasks.Count == 0 && !mIsDisposed )
                    {
                        Monitor.Wait( mTasks );
                    }

                    if ( mIsDisposed )
                    {
                        return;
                    }

                    task = mTasks.Dequeue();
                }

                // Runs outside the lock, so EnqueueTask and Synchronize are not blocked while a
                // long task runs.
                task.Execute();

                lock ( mTasks )
                {
                    ++mCompletedCount;
                    Monitor.PulseAll( mTasks );
                }
            }
        }
    }
}
