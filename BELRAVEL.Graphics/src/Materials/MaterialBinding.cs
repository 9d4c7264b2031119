/*
 * Holds a material name plus a fixed pair of Vector4 input slots per binding; the pile
 * preallocates MaterialBinding instances up to a given size for reuse.
 */
using Microsoft.Xna.Framework;



namespace BELRAVEL.Graphics.Materials
{
    public sealed class MaterialBinding
    {
        public const int MaxInputs = 2;
        public string mMaterialName;
        public readonly Vector4[] mInputs;



        public MaterialBinding()
        {
            mInputs = new Vector4[MaxInputs];
        }
    }



    public sealed class MaterialBindingPile : PreAllocatedPile<MaterialBinding>
    {
        public MaterialBindingPile(int _size) : base(PreAllocatedPileNoParameters<MaterialBinding>.GetCallback(), _size)
        {
        }
    }
}
