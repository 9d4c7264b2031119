/*
 * Pairs an input's name with its effect parameter. MaterialInput also carries the value to upload,
 * while VariableMaterialInput carries only name and parameter. The parameter is null when the
 * shader does not declare that name.
 */
using Microsoft.Xna.Framework.Graphics;



namespace BELRAVEL.Graphics.Materials
{
    internal sealed class MaterialInput<T>
    {
        public readonly string mName;
        public readonly EffectParameter mParameter;
        public T mValue;



        public MaterialInput(string _name, EffectParameter _parameter, T _value)
        {
            mName = _name;
            mParameter = _parameter;
            mValue = _value;
        }
    }



    public sealed class VariableMaterialInput
    {
        public readonly string mName;
        public readonly EffectParameter mParameter;



        internal VariableMaterialInput(string _name, EffectParameter _parameter)
        {
            mName = _name;
            mParameter = _parameter;
        }
    }
}
