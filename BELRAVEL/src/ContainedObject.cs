using System;

namespace BELRAVEL
{
    /// <summary>
    /// Builds the object that lives at one slot of a PreAllocatedContainer.
    /// </summary>
    public delegate T CreateContainedObjectCallback< T >( UInt16 _containerIndex ) where T : ContainedObject;

    /// <summary>
    /// Base of every pooled object: it knows its slot, so it can be freed by index.
    /// </summary>
    public class ContainedObject
    {
        public readonly UInt16 mContainerIndex;

        public ContainedObject( UInt16 _containerIndex )
        {
            mContainerIndex = _containerIndex;
        }
    }
}
