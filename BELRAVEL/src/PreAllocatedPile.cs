using System;
using System.Threading;

namespace BELRAVEL
{
    /// <summary>
    /// Builds one pooled object of a PreAllocatedPile.
    /// </summary>
    public delegate T CreatePreAllocatedObjectCallback< T >();

    /// <summary>
    /// A pile whose objects are built up front. Push does not take an object, it hands out the
    /// next pooled one (whatever an earlier use left in it) and returns false when all are out.
    /// </summary>
    public class PreAllocatedPile< T > where T : class
    {
        public readonly T[] mObjects;
        private Int32       mCount;

        public PreAllocatedPile( CreatePreAllocatedObjectCallback< T > _createCallback, Int32 _size )
        {
            mObjects = new T[ _size ];

            for ( Int32 index = 0; index < _size; ++index )
            {
                mObjects[ index ] = _createCallback();
            }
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
            mCount = 0;
        }

        public Boolean Push( out T _object )
        {
            if ( mCount == mObjects.Length )
            {
                _object = null;
                return false;
            }

            _object = mObjects[ mCount++ ];
            return true;
        }

        public Boolean ThreadSafePush( ref T _object )
        {
            Int32 count;

            do
            {
                count = mCount;

                if ( count == mObjects.Length )
                {
                    return false;
                }
            }
            while ( Interlocked.CompareExchange( ref mCount, count + 1, count ) != count );

            _object = mObjects[ count ];
            return true;
        }
    }

    /// <summary>
    /// PreAllocatedPile of a type built with its parameterless constructor.
    /// </summary>
    public static class PreAllocatedPileNoParameters< T > where T : class, new()
    {
        public static PreAllocatedPile< T > Create( Int32 _size )
        {
            return new PreAllocatedPile< T >( GetCallback(), _size );
        }

        public static CreatePreAllocatedObjectCallback< T > GetCallback()
        {
            return Construct;
        }

        private static T Construct()
        {
            return new T();
        }
    }
}
