/*
 * Binds one effect and technique to the inputs a shader needs for drawing. The constructor keeps
 * the texture and variable inputs it is given, then probes the effect for a fixed set of parameter
 * names and creates a setter only for each name the effect declares. At draw time the three Set
 * methods push texture values, global values and per-model matrices into those parameters. Work
 * per call therefore grows only with the parameters the shader actually declares.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;



namespace BELRAVEL.Graphics.Materials
{
    public sealed class Material
    {
        internal readonly string mName;
        internal readonly string mEffectUrl;
        internal readonly Effect mEffect;
        internal readonly EffectTechnique mTechnique;
        internal readonly RenderPass mRenderPasses;
        private readonly ModelInputSetter[] mModelInputSetters;
        private readonly GlobalInputSetter[] mGlobalInputSetters;
        /// <summary>
        /// Public so callers can reach the variable parameters. Material itself never writes values
        /// into them.
        /// </summary>
        public readonly VariableMaterialInput[] mVariableInputs;
        private readonly MaterialInput<Texture2D>[] mTextureInputs;
        internal Material(string _name,
                          string _effectUrl,
                          Effect _effect,
                          EffectTechnique _technique,
                          RenderPass _renderPass,
                          VariableMaterialInput[] _variableInputs,
                          MaterialInput<Texture2D>[] _textureInputs)
        {
            mName = _name;
            mEffectUrl = _effectUrl;
            mEffect = _effect;
            mTechnique = _technique;
            mRenderPasses = _renderPass;
            mVariableInputs = _variableInputs;
            mTextureInputs = _textureInputs;

            // The name lookups return null for names the effect does not declare, and every check
            // below turns that into "no setter".
            EffectParameter parameter;
            var parameters = mEffect.Parameters;

            // 关于模型矩阵的素材输入
            var modelInputSetters = new List<ModelInputSetter>();
            parameter = parameters["mWorld"];
            if (parameter != null)
                modelInputSetters.Add(new WorldMatrixSetter(parameter));

            parameter = parameters["mWorldView"];
            if (parameter != null)
                modelInputSetters.Add(new WorldViewMatrixSetter(parameter));

            parameter = parameters["mWorldViewProjection"];
            if (parameter != null)
                modelInputSetters.Add(new WorldViewProjectionMatrixSetter(parameter));

            parameter = parameters["mWorldInverseTranspose"];
            if (parameter != null)
                modelInputSetters.Add(new WorldInverseTransposeMatrixSetter(parameter));

            parameter = parameters["mWorldLightProjection_CascadeOne"];
            if (parameter != null)
                modelInputSetters.Add(new WorldLightProjectionCascadeOneMatrixSetter(parameter));

            parameter = parameters["mWorldLightProjection_CascadeTwo"];
            if (parameter != null)
                modelInputSetters.Add(new WorldLightProjectionCascadeTwoMatrixSetter(parameter));

            mModelInputSetters = modelInputSetters.ToArray();

            // 关于全局范围的素材输入
            var globalInputSetters = new List<GlobalInputSetter>();
            parameter = parameters["mLayerValue"];
            if (parameter != null)
                globalInputSetters.Add(new LayerValueSetter(parameter));

            mGlobalInputSetters = globalInputSetters.ToArray();
        }



        /// <summary>
        /// Texture values were fixed when the material was built. This only copies them into their
        /// parameters again, which is needed whenever another user of the same effect may have
        /// changed them.
        /// </summary>
        internal void SetTextureInputs()
        {
            var textureInputs = mTextureInputs;
            for (var index = 0; index < textureInputs.Length; index++)
            {
                var textureInput = textureInputs[index];
                // An input the shader does not declare has no parameter and is skipped.
                if (textureInput.mParameter != null)
                    textureInput.mParameter.SetValue(textureInput.mValue);
            }
        }



        /// <summary>
        /// Each global setter reads its shared source when called, so calling this late enough
        /// picks up the current frame's values.
        /// </summary>
        internal void SetGlobalInputs()
        {
            var globalInputSetters = mGlobalInputSetters;
            for (var index = 0; index < globalInputSetters.Length; index++)
                globalInputSetters[index].SetValue();
        }



        /// <summary>
        /// The values come from the model passed in, so this has to run for every model drawn with
        /// this material, after that model's matrices are up to date.
        /// </summary>
        internal void SetModelInputs(RenderedModel _renderedModel)
        {
            var modelInputSetters = mModelInputSetters;
            for (var index = 0; index < modelInputSetters.Length; index++)
                modelInputSetters[index].SetValue(_renderedModel);
        }
    }
}
