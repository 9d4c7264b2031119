using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Graphics
{
    // Space partition parameters.
    public struct SpacePartitionParams
    {
        [XmlElement("BoundingBox")]
        //! World bounds; cut into cells of 100 units per axis for culling (the 2D physics takes X and Y).
        public BoundingBox mBoundingBox;
    }
}
