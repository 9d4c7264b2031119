/*
 * Copies one matrix from a RenderedModel into an effect parameter per draw. Every concrete setter
 * reads a different matrix field and writes it unchanged, with no calculation of its own. Material
 * creates a setter only when its effect declares the matching parameter name and then calls
 * SetValue for each model it draws, so the values always belong to the model being drawn.
 */
using Microsoft.Xna.Framework.Graphics;



namespace BELRAVEL.Graphics.Materials
{
    /// <summary>
    /// The parameter is fixed per setter, while the model varies per call, so one setter instance
    /// serves every model drawn with its material.
    /// </summary>
    internal abstract class ModelInputSetter
    {
        protected readonly EffectParameter mParameter;
        public abstract void SetValue(RenderedModel _renderedModel);



        public ModelInputSetter(EffectParameter _parameter)
        {
            mParameter = _parameter;
        }
    }



    internal sealed class WorldMatrixSetter : ModelInputSetter
    {
        public WorldMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {
           
        }



        public override void SetValue(RenderedModel _renderedModel)
        {
            mParameter.SetValue(_renderedModel.mWorldMatrix);
        }
    }



    internal sealed class WorldViewMatrixSetter : ModelInputSetter
    {
        public WorldViewMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {

        }



        public override void SetValue(RenderedModel _renderedModel)
        {
            mParameter.SetValue(_renderedModel.mWorldViewMatrix);
        }
    }



    internal sealed class WorldViewProjectionMatrixSetter : ModelInputSetter
    {
        public WorldViewProjectionMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {

        }



        public override void SetValue(RenderedModel _renderedModel)
        {
            mParameter.SetValue(_renderedModel.mWorldViewProjectionMatrix);
        }
    }



    internal sealed class WorldInverseTransposeMatrixSetter : ModelInputSetter
    {
        public WorldInverseTransposeMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {

        }



        public override void SetValue(RenderedModel _renderedModel)
        {
            mParameter.SetValue(_renderedModel.mWorldInverseTransposeMatrix);
        }
    }



    internal sealed class WorldLightProjectionCascadeOneMatrixSetter : ModelInputSetter
    {
        public WorldLightProjectionCascadeOneMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {

        }



        public override void SetValue(RenderedModel _renderedModel)
        {
            mParameter.SetValue(_renderedModel.mWorldLightProjectionCascadeOneMatrix);
        }
    }



    internal sealed class WorldLightProjectionCascadeTwoMatrixSetter : ModelInputSetter
    {
        public WorldLightProjectionCascadeTwoMatrixSetter(EffectParameter _parameter) : base(_parameter)
        {

        }



        public override void SetValue(RenderedModel _renderedModel)
        {
            mParameter.SetValue(_renderedModel.mWorldLightProjectionCascadeTwoMatrix);
        }
    }
}
