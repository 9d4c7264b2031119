/*
 * A fixed-size ring that keeps the most recent entries, with a struct enumerator that walks them
 * oldest first by reading the buffer's start and count on each call.
 */
using System;

namespace BELRAVEL.Common
{
    /// <summary>
    /// A ring of fixed size: once full, each Enqueue overwrites the oldest entry.
    /// </summary>
    public sealed class CircularBuffer< T >
    {
        internal readonly T[]   mItems;
        internal Int32          mStart;
        internal Int32          mCount;

        public CircularBuffer( Int32 _size )
        {
            mItems = new T[ _size ];
        }

        public void Clear()
        {
            mStart = 0;
            mCount = 0;
        }

        public void Enqueue( ref T _item )
        {
            // Writes just past the newest entry: with size 4, start 1 and count 4 the slot is
            // (1+4)%4 = 1, which overwrites the oldest, and the start then moves to 2.
            mItems[ ( mStart + mCount ) % mItems.Length ] = _item;

            if ( mCount == mItems.Length )
            {
                mStart = ( mStart + 1 ) % mItems.Length;
            }
            else
            {
                ++mCount;
            }
        }

        /// <summary>
        /// Walks from the oldest entry to the newest.
        /// </summary>
        public NodeItemEnumerator< T > GetEnumerator()
        {
            return new NodeItemEnumerator< T >( this );
        }
    }

    public struct NodeItemEnumerator< T >
    {
        private readonly CircularBuffer< T >    mBuffer;
        private Int32                           mIndex;

        internal NodeItemEnumerator( CircularBuffer< T > _buffer )
        {
            mBuffer = _buffer;
            // Starts one before the oldest entry, so the first MoveNext lands on offset 0.
            mIndex = -1;
        }

        public Boolean MoveNext()
        {
            if ( mIndex + 1 < mBuffer.mCount )
            {
                ++mIndex;
                return true;
            }

            return false;
        }

        public void GetCurrent( ref T _item )
        {
            // mIndex counts from the oldest entry, so it is offset by mStart and wrapped by the
            // array length.
            _item = mBuffer.mItems[ ( mBuffer.mStart + mIndex ) % mBuffer.mItems.Length ];
        }
    }
}
