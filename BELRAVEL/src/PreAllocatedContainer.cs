using System;

namespace BELRAVEL
{
    /// <summary>
    /// A fixed set of objects built up front. mUsedList[i] tells whether mObjects[i] is handed out;
    /// free slots are kept on a stack, so getting and freeing never allocate.
    /// </summary>
    public sealed class PreAllocatedContainer< T > where T : ContainedObject
    {
        public readonly T[]         mObjects;
        public readonly Boolean[]   mUsedList;

        private readonly UInt16[]   mFreeList;
        private Int32               mFreeCount;

        public PreAllocatedContainer( CreateContainedObjectCallback< T > _createCallback, UInt16 _size )
        {
            mObjects    = new T[ _size ];
            mUsedList   = new Boolean[ _size ];
            mFreeList   = new UInt16[ _size ];

            for ( Int32 index = 0; index < _size; ++index )
            {
                mObjects[ index ] = _createCallback( (UInt16) index );
            }

            Reset();
        }

        /// <summary>
        /// Returns null when every object is in use.
        /// </summary>
        public T GetFreeObject()
        {
            if ( mFreeCount == 0 )
            {
                return null;
            }

            UInt16 index = mFreeList[ --mFreeCount ];
            mUsedList[ index ] = true;
            return mObjects[ index ];
        }

        public void FreeObject( UInt16 _containerIndex )
        {
            if ( mUsedList[ _containerIndex ] )
            {
                mUsedList[ _containerIndex ] = false;
                mFreeList[ mFreeCount++ ] = _containerIndex;
            }
        }

        public Int32 GetUsedCount()
        {
            return mObjects.Length - mFreeCount;
        }

        public Boolean IsFull()
        {
            return mFreeCount == 0;
        }

        /// <summary>
        /// Frees every object; the lowest index is handed out first.
        /// </summary>
        public void Reset()
        {
            Array.Clear( mUsedList, 0, mUsedList.Length );
            mFreeCount = mObjects.Length;

            for ( Int32 index = 0; index < mFreeCount; ++index )
            {
                mFreeList[ index ] = (UInt16) ( mFreeCount - 1 - index );
            }
        }
    }
}
