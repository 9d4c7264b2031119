/*
 * An axis-aligned 2D box held as its minimum and maximum corners.
 */
using Microsoft.Xna.Framework;

namespace BELRAVEL
{
    public struct BoundingBox2D
    {
        public Vector2 mMinPoint;
        public Vector2 mMaxPoint;
    }
}
