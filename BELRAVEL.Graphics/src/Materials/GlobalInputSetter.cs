/*
 * Writes per-frame global values into effect parameters through setters that take no argument.
 * LayerValueSetter reads mLayerValue from the SceneRendererManager singleton on every SetValue
 * call, so the parameter gets whatever value the manager holds at that moment.
 */
using Microsoft.Xna.Framework.Graphics;



namespace BELRAVEL.Graphics.Materials
{
    internal abstract class GlobalInputSetter
    {
        protected readonly EffectParameter mParameter;
        public abstract void SetValue();



        public GlobalInputSetter(EffectParameter _parameter)
        {
            mParameter = _parameter;
        }
    }



    internal sealed class LayerValueSetter : GlobalInputSetter
    {
        public LayerValueSetter(EffectParameter _parameter) : base(_parameter)
        {
        }



        public override void SetValue()
        {
            var layer = Singleton<SceneRendererManager>.GetInstance().mLayerValue;
            mParameter.SetValue(layer);
        }
    }
}
