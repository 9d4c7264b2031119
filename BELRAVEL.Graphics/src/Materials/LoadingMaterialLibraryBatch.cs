/*
 * Turns a batch of material library definitions into loaded Material objects in two phases. The
 * constructor flattens every material of every library into one list and has each registered asset
 * reference added to the shared AssetRequestBatch. Later, LoadComplete reads the filled
 * references, builds each Material and passes all of them to the callback in one dictionary keyed
 * by material name. The references created in the first phase are the only state shared between
 * the two phases, so LoadComplete depends on the constructor having registered them with that
 * batch.
 */
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;



namespace BELRAVEL.Graphics.Materials
{
    public sealed class LoadingMaterialLibraryBatch : ILoadCompleteSubscriber
    {
        private readonly MaterialLibraryBatchCreatedCallback mCallback;
        private readonly List<MaterialLibraryDefinition> mLibraryDefinitions;
        private readonly List<LoadingMaterial> mLoadingMaterials;
        /// <summary>
        /// Materials are appended library by library in declaration order, so one flat list covers
        /// the whole batch. The list is complete before any asset is requested.
        /// </summary>
        public LoadingMaterialLibraryBatch(List<MaterialLibraryDefinition> _libraryBatch,
                                           AssetRequestBatch _assetRequestBatch,
                                           MaterialLibraryBatchCreatedCallback _callback)
        {
            mLibraryDefinitions = _libraryBatch;
            mCallback = _callback;

            mLoadingMaterials = new List<LoadingMaterial>();
            for (var libraryIndex = 0; libraryIndex < mLibraryDefinitions.Count; libraryIndex++)
            {
                var materialDeclarations = mLibraryDefinitions[libraryIndex].mMaterials;
                for (var materialIndex = 0; materialIndex < materialDeclarations.Length; materialIndex++)
                {
                    var loadingMaterial = new LoadingMaterial(materialDeclarations[materialIndex]);
                    mLoadingMaterials.Add(loadingMaterial);
                }
            }

            for (var materialIndex = 0; materialIndex < mLoadingMaterials.Count; materialIndex++)
                mLoadingMaterials[materialIndex].RequestAssets(_assetRequestBatch);
        }



        /// <summary>
        /// Every material of the batch goes into one dictionary, so two materials with the same
        /// name, even from different libraries, make Dictionary.Add throw and the callback is not
        /// reached.
        /// </summary>
        void ILoadCompleteSubscriber.LoadComplete()
        {
            var materialLibrary = new Dictionary<string, Material>();
            for (var materialIndex = 0; materialIndex < mLoadingMaterials.Count; materialIndex++)
            {
                var material = mLoadingMaterials[materialIndex].OnLoadCompleted();
                materialLibrary.Add(material.mName, material);
            }

            // The callback is optional; with none, the built library is dropped.
            if (mCallback != null)
                mCallback(materialLibrary);
        }



        /// <summary>
        /// Holds the asset references of one material between the request and the build, together
        /// with its definition.
        /// </summary>
        private sealed class LoadingMaterial
        {
            private readonly MaterialDefinition mDefinition;
            private readonly ReferenceObject<Effect> mLoadingEffect;
            private readonly List<ReferenceObject<Texture2D>> mLoadingTextures;
            public LoadingMaterial(MaterialDefinition _definition)
            {
                mDefinition = _definition;
                mLoadingTextures = new List<ReferenceObject<Texture2D>>();
                // The effect reference exists from construction on, so RequestAssets can register
                // it and OnLoadCompleted can read its mValue.
                mLoadingEffect = new ReferenceObject<Effect>(null);
            }

            /// <summary>
            /// Each Texture input gets its own reference, registered under the input's mValue as
            /// the asset path, and the references are kept in the same order as the Texture inputs
            /// in mInputs. OnLoadCompleted relies on that order. Inputs of other types request
            /// nothing.
            /// </summary>
            public void RequestAssets(AssetRequestBatch _assetRequestBatch)
            {
                var inputs = mDefinition.mInputs;
                if (inputs != null)
                {
                    for (var inputIndex = 0; inputIndex < inputs.Length; inputIndex++)
                    {
                        var input = inputs[inputIndex];
                        if (input.mType == MaterialInputType.Texture)
                        {
                            var texture = new ReferenceObject<Texture2D>(null);
                            _assetRequestBatch.AddItem(texture, input.mValue);
                            mLoadingTextures.Add(texture);
                        }
                    }
                }

                _assetRequestBatch.AddItem(mLoadingEffect, mDefinition.mEffectUrl);
            }

            public Material OnLoadCompleted()
            {
                var materialName = mDefinition.mName;
                var effect = mLoadingEffect.mValue;
                var techniqueName = mDefinition.mTechnique;
                // A technique name the effect does not contain comes back null and is reported
                // with the material and technique names.
                var technique = effect.Techniques[techniqueName];
                if (technique == null)
                    throw new ArgumentNullException("Technique \"" + techniqueName + "\" from material \"" + materialName + "\" not found in shader.");

                RenderPass renderPass = RenderPass.None;
                var definitionRenderPasses = mDefinition.mRenderPasses;
                // The listed passes are OR-combined through byte, so, for example, two passes
                // whose byte values are 1 and 4 give a mask of 5. A repeated pass leaves the mask
                // unchanged.
                for (var i = 0; i < definitionRenderPasses.Length; i++)
                    renderPass = (RenderPass)((byte)renderPass | (byte)definitionRenderPasses[i]);

                var variableInputs = new List<VariableMaterialInput>();
                var texture2DInputs = new List<MaterialInput<Texture2D>>();
                var textureCount = 0;
                var parameters = effect.Parameters;
                var inputDeclarations = mDefinition.mInputs;
                if (inputDeclarations != null)
                {
                    for (var inputIndex = 0; inputIndex < inputDeclarations.Length; inputIndex++)
                    {
                        var inputDeclaration = inputDeclarations[inputIndex];
                        // The lookup is by input name, so the parameter is null when the shader
                        // lacks that name. Material.SetTextureInputs skips such texture inputs.
                        var parameter = parameters[inputDeclaration.mName];
                        switch (inputDeclaration.mType)
                        {
                            case MaterialInputType.Variable:
                                variableInputs.Add(new VariableMaterialInput(inputDeclaration.mName, parameter));
                                break;

                            case MaterialInputType.Texture:
                                // textureCount walks mLoadingTextures in step with the Texture
                                // inputs met in this loop, matching the order RequestAssets
                                // created them in. For example, the second Texture input takes
                                // mLoadingTextures[1].
                                var materialInput = new MaterialInput<Texture2D>(inputDeclaration.mName, parameter, mLoadingTextures[textureCount].mValue);
                                textureCount++;
                                texture2DInputs.Add(materialInput);
                                break;
                        }
                    }
                }

                var material = new Material(mDefinition.mName, mDefinition.mEffectUrl, effect, technique, renderPass, variableInputs.ToArray(), texture2DInputs.ToArray());
                return material;
            }
        }
    }
}
