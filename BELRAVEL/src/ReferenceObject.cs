namespace BELRAVEL
{
    /// <summary>
    /// A slot that an asset request fills once its asset is loaded.
    /// </summary>
    public sealed class ReferenceObject< T >
    {
        public T mValue;

        public ReferenceObject( T _value )
        {
            mValue = _value;
        }
    }
}
