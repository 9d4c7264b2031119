namespace BELRAVEL
{
    /// <summary>
    /// Two buffers, one written while the other is read; Flip swaps their roles.
    /// </summary>
    public sealed class DoubleBuffer< T >
    {
        private T mReadBuffer;
        private T mWriteBuffer;

        public DoubleBuffer( T _readBuffer, T _writeBuffer )
        {
            mReadBuffer = _readBuffer;
            mWriteBuffer = _writeBuffer;
        }

        public T ReadBuffer
        {
            get { return mReadBuffer; }
        }

        public T WriteBuffer
        {
            get { return mWriteBuffer; }
        }

        public void Flip()
        {
            T readBuffer = mReadBuffer;
            mReadBuffer = mWriteBuffer;
            mWriteBuffer = readBuffer;
        }
    }
}
