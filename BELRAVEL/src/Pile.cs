using System;
using System.Threading;

namespace BELRAVEL
{
    /// <summary>
    /// A stack-like list over a plain array (mObjects, valid up to Count). Push grows the array
    /// when it is full; ThreadSafePush does not and must stay within the capacity given.
    /// </summary>
    public sealed class Pile< T >
    {
        public T[]      mObjects;
        private Int32   mCount;

        public Pile( Int32 _capacity )
        {
            mObjects = new T[ _capacity ];
        }

        public Int32 Count
        {
            get { return mCount; }
        }

        public T this[ Int32 _index ]
        {
            get { return mObjects[ _index ]; }
        }

        public void Clear()
        {
            Array.Clear( mObjects, 0, mCount );
            mCount = 0;
        }

        public void Push( T _object )
        {
            Push( ref _object );
        }

        public void Push( ref T _object )
        {
            if ( mCount == mObjects.Length )
            {
                Array.Resize( ref mObjects, Math.Max( 4, mObjects.Length * 2 ) );
            }

            mObjects[ mCount++ ] = _object;
        }

        public T Pop()
        {
            T result = mObjects[ --mCount ];
            mObjects[ mCount ] = default( T );
            return result;
        }

        public void ThreadSafePush( T _object )
        {
            ThreadSafePush( ref _object );
        }

        public void ThreadSafePush( ref T _object )
        {
            Int32 index = Interlocked.Increment( ref mCount ) - 1;
            mObjects[ index ] = _object;
        }
    }
}
