/*
 * Turns a scene snapshot of models, caster models and directional lights into draw calls for
 * several render passes. SetMaterials hands in materials, and the next PrepareForRender turns them
 * into MaterialRenderer objects. Each frame PrepareForRender puts every bound mesh part of the
 * read buffer's models into per-material batch lists and a shared transparent list, and sets
 * camera values on the effects in use. The Render* methods, called after it, draw batches per
 * material for the normal/depth/stencil, opaque and mesh-light passes, the transparent list back
 * to front, and caster models for the light map.
 */
using System;
using System.Collections.Generic;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;



namespace BELRAVEL.Graphics
{
  public sealed class SceneRenderer
  {
    /// <summary>
    /// One bound mesh part with its per-binding input values; mMaterialRenderer is set only for
    /// entries in the transparent list, while batch entries leave it null.
    /// </summary>
    private sealed class ModelMeshPartEntry
    {
      public ModelMeshPart mModelMeshPart;
      /// <summary>
      /// Values for the material's variable inputs, indexed the same way as
      /// Material.mVariableInputs.
      /// </summary>
      public Vector4[] mInputs;

      public MaterialRenderer mMaterialRenderer;

      public ModelMeshPartEntry()
      {
        mModelMeshPart = null;
        mInputs = null;

        mMaterialRenderer = null;
      }
    }



    /// <summary>
    /// Groups all mesh parts of one RenderedModel within a list, so that model-level inputs and
    /// bones are set once per model when batching.
    /// </summary>
    private sealed class ModelEntry
    {
      public RenderedModel mRenderedModel;

      public readonly PreAllocatedPile<ModelMeshPartEntry> mModelMeshParts;

      public ModelEntry()
      {
        mRenderedModel = null;
        // Each model's part capacity is the maximum number of mesh parts a model supports; entries
        // are pooled and reused across frames.
        mModelMeshParts = PreAllocatedPileNoParameters<ModelMeshPartEntry>.Create(BELRAVEL.Content.BELRAVELModel.MaxMeshPartsSupported);
      }
    }



    /// <summary>
    /// Pooled list of model entries found by model reference, so parts of the same model added in
    /// one frame share one entry.
    /// </summary>
    private sealed class RenderList
    {
      public readonly PreAllocatedPile<ModelEntry> mList;



      public RenderList(int _size) { mList = PreAllocatedPileNoParameters<ModelEntry>.Create(_size); }



      /// <summary>
      /// Appends the part under its model's entry; the entry is created the first time the model
      /// appears this frame.
      /// </summary>
      public void AddMeshPart(MaterialRenderer _materialRenderer, RenderedModel _renderedModel,
        ModelMeshPart _modelMeshPart, Vector4[] _inputs)
      {
        ModelEntry modelEntry = GetModelEntry(_renderedModel);

        ModelMeshPartEntry mmpEntry;
        modelEntry.mModelMeshParts.Push(out mmpEntry);

        mmpEntry.mMaterialRenderer = _materialRenderer;
        mmpEntry.mModelMeshPart = _modelMeshPart;
        mmpEntry.mInputs = _inputs;
      }
      /// <summary>
      /// Bubble sort by M43, the view-space Z translation of the world-view matrix, in ascending
      /// order. In XNA's right-handed view space visible points have negative Z, so the farthest
      /// model comes first. Example: Z values -2, -10, -5 become -10, -5, -2. It runs len full
      /// passes, so cost grows with the square of the model count. Equal values keep their order
      /// because only a strict comparison swaps.
      /// </summary>
      public void SortBackToFront()
      {
        PreAllocatedPile<ModelEntry> pile = mList;
        int len = pile.Count;
        // Swaps happen directly in the pile's backing array, so later index access through the
        // pile sees the new order.
        ModelEntry[] objects = pile.mObjects;

        for (int i = 0; i < len; i++)
        {
          for (int j = 0; j < len - 1; j++)
          {
            if (objects[j].mRenderedModel.mWorldViewMatrix.M43 >
              objects[j + 1].mRenderedModel.mWorldViewMatrix.M43)
            {
              ModelEntry temp = objects[j];
              objects[j] = objects[j + 1];
              objects[j + 1] = temp;
            }
          }
        }
      }
      /// <summary>
      /// Same pass structure with the comparison reversed: Z values -2, -10, -5 become -2, -5, -10,
      /// nearest first.
      /// </summary>
      public void SortFrontToBack()
      {
        PreAllocatedPile<ModelEntry> pile = mList;
        int len = pile.Count;
        ModelEntry[] objects = pile.mObjects;

        for (int i = 0; i < len; i++)
        {
          for (int j = 0; j < len - 1; j++)
          {
            if (objects[j].mRenderedModel.mWorldViewMatrix.M43 <
              objects[j + 1].mRenderedModel.mWorldViewMatrix.M43)
            {
              ModelEntry temp = objects[j];
              objects[j] = objects[j + 1];
              objects[j + 1] = temp;
            }
          }
        }
      }



      /// <summary>
      /// Linear search by reference, so the cost of adding a part grows with the number of models
      /// already in the list.
      /// </summary>
      private ModelEntry GetModelEntry(RenderedModel _renderedModel)
      {
        PreAllocatedPile<ModelEntry> pile = mList;
        for (int len = pile.Count, i = 0; i < len; i++)
        {
          ModelEntry modelEntry = pile[i];
          if (modelEntry.mRenderedModel == _renderedModel) { return modelEntry; }
        }

        ModelEntry pooledEntry;
        pile.Push(out pooledEntry);

        // Push hands back a pooled entry, which may hold parts from an earlier frame, so its part
        // list is cleared before reuse.
        pooledEntry.mModelMeshParts.Clear();
        pooledEntry.mRenderedModel = _renderedModel;

        return pooledEntry;
      }
    }



    /// <summary>
    /// Draws the mesh parts that use one material. Its own RenderList collects this frame's parts
    /// for batched drawing. RenderMeshPart instead draws one part with full state setup, for the
    /// transparent list, where materials interleave.
    /// </summary>
    private sealed class MaterialRenderer
    {
      private readonly Material mMaterial;

      private readonly EffectParameter mBonesParam;

      private readonly RenderList mBatchList;



      /// <summary>
      /// CreateMaterialRenderers passes 0 for _batchSize when the material is never batched.
      /// </summary>
      public MaterialRenderer(Material _material, int _batchSize)
      {
        mMaterial = _material;

        mBatchList = new RenderList(_batchSize);

        mBonesParam = _material.mEffect.Parameters["mBones"];
      }



      public void AddMeshPartToBatch(RenderedModel _renderedModel,
        ModelMeshPart _modelMeshPart, Vector4[] _inputs)
      {
        // The material renderer is passed as null because this list belongs to the renderer
        // itself, so entries need no back reference.
        mBatchList.AddMeshPart(null, _renderedModel, _modelMeshPart, _inputs);
      }
      /// <summary>
      /// Called from PrepareForRender before the frame's parts are collected.
      /// </summary>
      public void ClearFrame() { mBatchList.mList.Clear(); }



      public Material GetMaterial() { return mMaterial; }
      public int GetBatchCount() { return mBatchList.mList.Count; }



      /// <summary>
      /// Sets texture, global, model, bone and variable inputs for a single part and then draws it;
      /// nothing is shared between calls, unlike RenderBatch.
      /// </summary>
      public void RenderMeshPart(GraphicsDevice _graphicsDevice, RenderedModel _renderedModel,
        ModelMeshPart _modelMeshPart, Vector4[] _inputs)
      {
        Material material = mMaterial;

        material.SetTextureInputs();
        material.SetGlobalInputs();

        Effect effect = material.mEffect;
        EffectTechnique technique = mMaterial.mTechnique;
        effect.CurrentTechnique = technique;
        EffectPass pass = technique.Passes[0];

        material.SetModelInputs(_renderedModel);
        // Bone transforms are written only for skinned models.
        if (_renderedModel.mSkinned) { mBonesParam.SetValue(_renderedModel.mSkinningTransforms); }

        VariableMaterialInput[] variableInputs = material.mVariableInputs;
        // Inputs are matched by position, so _inputs needs at least as many entries as the
        // material has variable inputs; null parameters are skipped.
        for (int len = variableInputs.Length, i = 0; i < len; i++)
        { if (variableInputs[i].mParameter != null) variableInputs[i].mParameter.SetValue(_inputs[i]); }

        // Apply comes after every SetValue so the values reach the device before the draw.
        pass.Apply();
        _graphicsDevice.SetVertexBuffer(_modelMeshPart.VertexBuffer, _modelMeshPart.VertexOffset);
        _graphicsDevice.Indices = _modelMeshPart.IndexBuffer;
        _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
          _modelMeshPart.NumVertices, _modelMeshPart.StartIndex, _modelMeshPart.PrimitiveCount);
      }
      /// <summary>
      /// Sorts the batch nearest first. It then sets material inputs once, model inputs and bones
      /// once per model, and variable inputs per part before each draw.
      /// </summary>
      public void RenderBatch(GraphicsDevice _graphicsDevice)
      {
        RenderList list = mBatchList;
        list.SortFrontToBack();

        EffectParameter bonesParam = mBonesParam;
        Material material = mMaterial;

        material.SetTextureInputs();
        material.SetGlobalInputs();

        VariableMaterialInput[] variableInputs = material.mVariableInputs;
        Effect materialEffect = material.mEffect;
        EffectTechnique materialTechnique = mMaterial.mTechnique;
        materialEffect.CurrentTechnique = materialTechnique;
        EffectPass materialPass = materialTechnique.Passes[0];

        PreAllocatedPile<ModelEntry> modelEntries = list.mList;
        for (int modelEntryCount = modelEntries.Count, i = 0; i < modelEntryCount; i++)
        {
          ModelEntry modelEntry = modelEntries[i];

          RenderedModel renderedModel = modelEntry.mRenderedModel;
          material.SetModelInputs(renderedModel);
          if (renderedModel.mSkinned) { bonesParam.SetValue(renderedModel.mSkinningTransforms); }

          ModelMeshPartEntry[] mmpEntries = modelEntry.mModelMeshParts.mObjects;
          for (int mmpCount = modelEntry.mModelMeshParts.Count, j = 0; j < mmpCount; j++)
          {
            ModelMeshPartEntry mmpEntry = mmpEntries[j];

            ModelMeshPart mmp = mmpEntry.mModelMeshPart;
            Vector4[] inputs = mmpEntry.mInputs;

            for (int varInCount = variableInputs.Length, k = 0; k < varInCount; k++)
            { if (variableInputs[k].mParameter != null) variableInputs[k].mParameter.SetValue(inputs[k]); }

            // Apply runs once per part because the variable inputs change between parts.
            materialPass.Apply();
            _graphicsDevice.SetVertexBuffer(mmp.VertexBuffer, mmp.VertexOffset);
            _graphicsDevice.Indices = mmp.IndexBuffer;
            _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0,
              0, mmp.NumVertices, mmp.StartIndex, mmp.PrimitiveCount);
          }
        }
      }
    }



    /// <summary>
    /// One instance per distinct effect URL among the materials. The constructor binds values fixed
    /// for the effect's lifetime, such as render targets and viewport sizes from
    /// SceneRendererManager. It also records a setter for each camera parameter the effect
    /// declares, and SetCameraInputs replays those setters each frame.
    /// </summary>
    private sealed class UniqueEffect
    {
      internal readonly Effect mEffect;
      private readonly CameraInputSetter[] mCameraInputSetters;



      public UniqueEffect(Effect _effect)
      {
        mEffect = _effect;

        EffectParameter param;
        EffectParameterCollection p = mEffect.Parameters;

        SceneRendererManager sceneRendererManager =
          Singleton<SceneRendererManager>.GetInstance();



        // The collection's indexer yields null when the effect does not declare a name, so each of
        // these bindings is optional.
        param = p["mInverseViewportSize"];
        if (param != null) { param.SetValue(sceneRendererManager.mInverseViewportSize); }

        param = p["mInverseFinalViewportSize"];
        if (param != null)
        { param.SetValue(sceneRendererManager.mInverseFinalViewportSize); }


        param = p["mNormalGloss"];
        if (param != null)
        { param.SetValue(sceneRendererManager.mNormalGlossShadowTarget); }

        param = p["mDepthLayer"];
        if (param != null) { param.SetValue(sceneRendererManager.mDepthLayerTarget); }

        param = p["mLightAccumulation"];
        if (param != null) { param.SetValue(sceneRendererManager.mLightAccumulationTarget); }

        param = p["mLightMap"];
        if (param != null) { param.SetValue(sceneRendererManager.mLightMapTarget); }

        param = p["mLightMapTexelSize"];
        if (param != null) { param.SetValue(sceneRendererManager.mLightMapTexelSize); }



        // Only declared camera parameters get a setter, so the per-frame SetCameraInputs does no
        // lookups or null checks.
        List<CameraInputSetter> inputSetters = new List<CameraInputSetter>();
        param = p["mCameraPosition"];
        if (param != null) { inputSetters.Add(new CameraPositionSetter(param)); }

        param = p["mView"];
        if (param != null) { inputSetters.Add(new ViewMatrixSetter(param)); }

        param = p["mProjection"];
        if (param != null) { inputSetters.Add(new ProjectionMatrixSetter(param)); }

        param = p["mViewProjection"];
        if (param != null) { inputSetters.Add(new ViewProjectionMatrixSetter(param)); }

        param = p["mCascadedFrustumSplitDistance"];
        if (param != null)
        { inputSetters.Add(new CascadedFrustumSplitDistanceSetter(param)); }

        param = p["mFarClipZ"];
        if (param != null) { inputSetters.Add(new FarClipZSetter(param)); }

        param = p["mInverseFarClipZ"];
        if (param != null) { inputSetters.Add(new InverseFarClipZSetter(param)); }

        mCameraInputSetters = inputSetters.ToArray();
      }



      internal void SetCameraInputs(ref CameraRenderData _cameraData)
      {
        foreach (CameraInputSetter setter in mCameraInputSetters)
        { setter.SetValue(ref _cameraData); }
      }
    }





    private readonly GraphicsDevice mGraphicsDevice;

    /// <summary>
    /// Holds two RenderedScene objects; every render method here reads only ReadBuffer.
    /// </summary>
    public readonly DoubleBuffer<RenderedScene> mSceneChannel;

    /// <summary>
    /// Materials waiting to be turned into renderers; the next PrepareForRender consumes them and
    /// resets this to null.
    /// </summary>
    private Dictionary<string, Material> mNewMaterials;


    /// <summary>
    /// This frame's transparent parts from all materials, sized for the maximum number of rendered
    /// models and sorted back to front.
    /// </summary>
    private readonly RenderList mTransparentRenderedList;

    private readonly Dictionary<string, MaterialRenderer> mMaterialRendererDictionary;
    /// <summary>
    /// Renderers for each pass, sorted by effect URL and then technique name; one material can
    /// appear in several of these arrays.
    /// </summary>
    private MaterialRenderer[] mNormalDepthStencilRenderers;
    private MaterialRenderer[] mMainOpaqueRenderers;
    private MaterialRenderer[] mMeshBasedLightRenderers;

    private UniqueEffect[] mUniqueEffects;
    /// <summary>
    /// Per-frame flag for the entry of mUniqueEffects at the same index, set when any bound part
    /// uses that effect. It is created only in CreateMaterialRenderers, so SetMaterials must be
    /// called before the first PrepareForRender.
    /// </summary>
    private bool[] mUniqueEffectUsage;

    private readonly int mMaxRenderedModels;



    /// <summary>
    /// Both scene buffers get identical capacities, so either one can serve as the read buffer.
    /// </summary>
    public SceneRenderer(GraphicsDevice _graphicsDevice, int _maxRenderedModels,
      int _maxCasterModels, int _maxAnimations, int _maxDirectionLights)
    {
      mGraphicsDevice = _graphicsDevice;

      mMaxRenderedModels = _maxRenderedModels;

      RenderedScene sceneA =
        new RenderedScene(_maxRenderedModels, _maxCasterModels, _maxAnimations, _maxDirectionLights);
      RenderedScene sceneB =
        new RenderedScene(_maxRenderedModels, _maxCasterModels, _maxAnimations, _maxDirectionLights);
      mSceneChannel = new DoubleBuffer<RenderedScene>(sceneA, sceneB);
      mSceneChannel.Flip();

      mMaterialRendererDictionary = new Dictionary<string, MaterialRenderer>();
      mNewMaterials = null;

      mTransparentRenderedList = new RenderList(_maxRenderedModels);
    }



    /// <summary>
    /// Only stores the dictionary; renderers are rebuilt at the next PrepareForRender, so a
    /// material change takes effect between frames.
    /// </summary>
    public void SetMaterials(Dictionary<string, Material> _materials) { mNewMaterials = _materials; }



    /// <summary>
    /// Runs before the Render* methods each frame, in a fixed order. Renderers are rebuilt if
    /// needed, then all lists and usage flags are cleared. Next every model in the read buffer is
    /// distributed and the transparent list is sorted. Camera inputs come last, so only effects
    /// found in use receive them.
    /// </summary>
    internal void PrepareForRender()
    {
      if (mNewMaterials != null) { CreateMaterialRenderers(mNewMaterials); mNewMaterials = null; }

      mTransparentRenderedList.mList.Clear();

      Dictionary<string, MaterialRenderer>.Enumerator enumer =
        mMaterialRendererDictionary.GetEnumerator();

      while (enumer.MoveNext()) { enumer.Current.Value.ClearFrame(); }


      Array.Clear(mUniqueEffectUsage, 0, mUniqueEffectUsage.Length);

      unsafe
      {
        // The usage array is pinned because AddRenderedModelForRender writes to it through a
        // pointer.
        fixed (bool* usage = mUniqueEffectUsage)
        {
          RenderedScene scene = mSceneChannel.ReadBuffer;

          RenderedModel[] renderedModels = scene.mModels.mObjects;
          for (int len = scene.mModels.Count, i = 0; i < len; i++)
          {
            AddRenderedModelForRender(renderedModels[i], usage);
          }
        }
      }

      // Back to front, so each transparent part blends over whatever lies behind it.
      mTransparentRenderedList.SortBackToFront();

      SetCameraInputs();
    }
    internal void RenderNormalDepthStencil()
    {
      RenderBatches(mNormalDepthStencilRenderers);
    }
    internal void RenderDirectionalLights(DirectionalLightRenderer _lightRenderer)
    {
      RenderedScene scene = mSceneChannel.ReadBuffer;

      // The shadow-map technique is chosen only when at least one caster model exists.
      bool useShadowMap = scene.mCasterModels.Count > 0;

      _lightRenderer.RenderDirectionalLights(ref scene.mCameraData,
        scene.mDirectionalLights, useShadowMap);
    }
    /// <summary>
    /// Renders the caster models of one cascade viewport. Viewport 0 uses the casters before
    /// mCasterModelNextViewportIndex and viewport 1 uses those from it to the end.
    /// </summary>
    internal void RenderLightMap(Effect _lightMapEffect, int _cascadeViewPort)
    {
      RenderedScene scene = mSceneChannel.ReadBuffer;

      PreAllocatedPile<CasterModel> casterModels = scene.mCasterModels;
      int casterModelNextViewportIndex = scene.mCasterModelNextViewportIndex;
      int casterModelCount = casterModels.Count;

      unsafe
      {
        // For _cascadeViewPort 0 the start is 0; for 1 it is the split index.
        int start = _cascadeViewPort * casterModelNextViewportIndex;

        int end;
        {
          nint countAddress = (nint)(&casterModelCount),
            nextViewportIndexAddress = (nint)(&casterModelNextViewportIndex);
          // Picks the end without branching: the address sum equals &casterModelCount when
          // _cascadeViewPort is 1 and &casterModelNextViewportIndex when it is 0. Example: with 10
          // casters split at 4, viewport 0 draws 0 to 4 and viewport 1 draws 4 to 10. The
          // selection holds only for 0 and 1.
          end = *(int*)(countAddress * _cascadeViewPort + nextViewportIndexAddress * (1 - _cascadeViewPort));
        }

        // Non-skinned casters are drawn first, then skinned ones, so each call sets its technique
        // once.
        RenderCasterModels(_lightMapEffect, start, end, false);
        RenderCasterModels(_lightMapEffect, start, end, true);
      }
    }
    internal void RenderMeshBasedLights() { RenderBatches(mMeshBasedLightRenderers); }
    internal void RenderMainOpaque() { RenderBatches(mMainOpaqueRenderers); }
    /// <summary>
    /// Draws transparent parts in their sorted order, each through its own material renderer,
    /// because neighbouring parts may use different materials.
    /// </summary>
    internal void RenderMainTransparent()
    {
      GraphicsDevice gd = mGraphicsDevice;

      PreAllocatedPile<ModelEntry> modelEntries = mTransparentRenderedList.mList;
      ModelEntry[] modelEntryObjects = modelEntries.mObjects;
      for (int len = modelEntries.Count, i = 0; i < len; i++)
      {
        ModelEntry modelEntry = modelEntryObjects[i];
        ModelMeshPartEntry[] mmpEntries = modelEntry.mModelMeshParts.mObjects;
        for (int mmpLen = modelEntry.mModelMeshParts.Count, j = 0; j < mmpLen; j++)
        {
          ModelMeshPartEntry mmpEntry = mmpEntries[j];
          mmpEntry.mMaterialRenderer.RenderMeshPart(gd,
            modelEntry.mRenderedModel, mmpEntry.mModelMeshPart, mmpEntry.mInputs);
        }
      }
    }



    /// <summary>
    /// Draws the casters in [_start, _end) whose skinning matches _animated. For each one it sets
    /// the world-light-projection matrix, and bones if skinned, before drawing every part of the
    /// model.
    /// </summary>
    private void RenderCasterModels(Effect _lightMapEffect, int _start, int _end, bool _animated)
    {
      GraphicsDevice gd = mGraphicsDevice;
      EffectParameter bones = _lightMapEffect.Parameters["mBones"],
        wlp = _lightMapEffect.Parameters["mWorldLightProjection"];

      EffectTechnique technique;
      if (_animated) { technique = _lightMapEffect.Techniques["Skinned"]; }
      else { technique = _lightMapEffect.Techniques["Basic"]; }
      _lightMapEffect.CurrentTechnique = technique;
      EffectPass pass = technique.Passes[0];


      CasterModel[] casterModels = mSceneChannel.ReadBuffer.mCasterModels.mObjects;
      for (int i = _start; i < _end; i++)
      {
        CasterModel cm = casterModels[i];
        if (cm.mSkinned != _animated) { continue; }

        wlp.SetValue(cm.mWorldLightProjectionMatrix);
        if (_animated) { bones.SetValue(cm.mSkinningTransforms); }
        pass.Apply();

        ModelMeshCollection mmc = cm.mModel.Meshes;
        for (int meshCount = mmc.Count, k = 0; k < meshCount; k++)
        {
          ModelMeshPartCollection mmpc = mmc[k].MeshParts;
          for (int partCount = mmpc.Count, m = 0; m < partCount; m++)
          {
            ModelMeshPart mmp = mmpc[m];

            gd.SetVertexBuffer(mmp.VertexBuffer, mmp.VertexOffset);
            gd.Indices = mmp.IndexBuffer;
            gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
              mmp.NumVertices, mmp.StartIndex, mmp.PrimitiveCount);
          }
        }
      }
    }



    /// <summary>
    /// Rebuilds all renderer state from scratch: one MaterialRenderer per material key, one
    /// UniqueEffect per distinct effect URL, the three pass arrays, and usage flags sized to the
    /// unique effect count.
    /// </summary>
    private void CreateMaterialRenderers(Dictionary<string, Material> _materials)
    {
      int maxRenderedModels = mMaxRenderedModels;

      Dictionary<string, MaterialRenderer> materialRenderers = mMaterialRendererDictionary;
      materialRenderers.Clear();

      List<MaterialRenderer> normDepthStencils = new List<MaterialRenderer>(),
        mainOpaques = new List<MaterialRenderer>(), lightBased = new List<MaterialRenderer>();

      Dictionary<string, UniqueEffect> effects = new Dictionary<string, UniqueEffect>();

      {
        Dictionary<string, Material>.Enumerator enumer = _materials.GetEnumerator();
        while (enumer.MoveNext())
        {
          KeyValuePair<string, Material> pair = enumer.Current;
          Material mat = pair.Value;

          Effect effect = mat.mEffect;
          string effectUrl = mat.mEffectUrl;
          // The first material with a given URL supplies the effect object, and later materials
          // with that URL reuse its entry. AddRenderedModelForRender matches effects by reference.
          if (!effects.ContainsKey(mat.mEffectUrl))
          { effects.Add(effectUrl, new UniqueEffect(effect)); }

          RenderPass renderPasses = mat.mRenderPasses;
          // mult is 1 when the pass flags share a bit with mask 247 and 0 otherwise.
          // AddRenderedModelForRender batches only under the same mask, so a zero-capacity list is
          // never pushed to.
          int mult = ((byte)renderPasses & 247) != 0 ? 1 : 0;

          MaterialRenderer matRenderer = new MaterialRenderer(mat, maxRenderedModels * mult);
          materialRenderers.Add(pair.Key, matRenderer);

          // A material is added to every pass list whose flag it carries, so it can be in more
          // than one.
          if ((byte)(renderPasses & RenderPass.ZOrStencilOnly) != 0)
          { normDepthStencils.Add(matRenderer); }
          if ((byte)(renderPasses & RenderPass.MainTransparentOpaque) != 0)
          { mainOpaques.Add(matRenderer); }
          if ((byte)(renderPasses & RenderPass.LightTechiniqueOnly) != 0)
          { lightBased.Add(matRenderer); }
        }
      }


      // Sorting puts renderers that share an effect and technique into consecutive runs.
      Comparison<MaterialRenderer> comparison =
        new Comparison<MaterialRenderer>(CompareMaterialRenderers);

      normDepthStencils.Sort(comparison);
      mainOpaques.Sort(comparison);
      lightBased.Sort(comparison);

      mNormalDepthStencilRenderers = normDepthStencils.ToArray();
      mMainOpaqueRenderers = mainOpaques.ToArray();
      mMeshBasedLightRenderers = lightBased.ToArray();


      int uniqueCount = effects.Count;

      this.mUniqueEffects = new UniqueEffect[uniqueCount];
      effects.Values.CopyTo(mUniqueEffects, 0);

      this.mUniqueEffectUsage = new bool[effects.Count];
      Array.Clear(this.mUniqueEffectUsage, 0, uniqueCount);
    }



    /// <summary>
    /// Sets camera values only on effects flagged as used this frame; unused effects keep their
    /// previous values.
    /// </summary>
    private unsafe void SetCameraInputs()
    {
      fixed (bool* usage = mUniqueEffectUsage)
      {
        RenderedScene scene = mSceneChannel.ReadBuffer;

        UniqueEffect[] uniqueEffects = mUniqueEffects;
        for (int len = uniqueEffects.Length, i = 0; i < len; i++)
        {
          if (!usage[i]) { continue; }

          uniqueEffects[i].SetCameraInputs(ref scene.mCameraData);
        }
      }
    }



    /// <summary>
    /// Renderers whose batch is empty this frame are skipped, so their textures and globals are not
    /// set.
    /// </summary>
    private void RenderBatches(MaterialRenderer[] _materialRenderers)
    {
      GraphicsDevice gd = mGraphicsDevice;

      for (int i = 0; i < _materialRenderers.Length; i++)
      {
        MaterialRenderer matRenderer = _materialRenderers[i];
        if (matRenderer.GetBatchCount() == 0) { continue; }

        matRenderer.RenderBatch(gd);
      }
    }



    /// <summary>
    /// Walks every mesh part of the model in mesh order, and every material binding on each part.
    /// It adds the part to the transparent list, the material's batch, or both, and flags the
    /// material's effect as used.
    /// </summary>
    private unsafe void AddRenderedModelForRender(RenderedModel _renderedModel,
      bool* _uniqueEffectUsage)
    {
      UniqueEffect[] uniqueEffects = mUniqueEffects;
      RenderList transparents = mTransparentRenderedList;

      // current is the flat part index across all meshes: with two meshes of 2 and 3 parts it runs
      // from 0 to 4. mMeshPartsMaterialBindings must follow the same layout.
      int current = 0;

      PreAllocatedPile<MaterialBinding>[] allBindings =
        _renderedModel.mMeshPartsMaterialBindings.mObjects;

      Dictionary<string, MaterialRenderer> renderers = mMaterialRendererDictionary;

      Model model = _renderedModel.mModel;
      ModelMeshCollection msh = model.Meshes;
      for (int mshCount = msh.Count, mshIndex = 0; mshIndex < mshCount; mshIndex++)
      {
        ModelMeshPartCollection mspc = msh[mshIndex].MeshParts;
        for (int mspCount = mspc.Count, mspIndex = 0; mspIndex < mspCount; mspIndex++)
        {
          ModelMeshPart msp = mspc[mspIndex];

          PreAllocatedPile<MaterialBinding> bindings = allBindings[current]; ++current;
          int bCount = bindings.Count;
          MaterialBinding[] bindingObjs = bindings.mObjects;
          for (int bIndex = 0; bIndex < bCount; bIndex++)
          {
            MaterialBinding binding = bindingObjs[bIndex];

            // The dictionary indexer throws KeyNotFoundException if a binding names a material
            // that is not in the current set.
            MaterialRenderer renderer = renderers[binding.mMaterialName];

            RenderPass renderPasses = renderer.GetMaterial().mRenderPasses;
            if ((byte)(renderPasses & RenderPass.MainTransparentOnly) != 0)
            { transparents.AddMeshPart(renderer, _renderedModel, msp, binding.mInputs); }
            if (((byte)renderPasses & 247) != 0)
            { renderer.AddMeshPartToBatch(_renderedModel, msp, binding.mInputs); }


            Effect effect = renderer.GetMaterial().mEffect;
            int uniqueCount = uniqueEffects.Length;
            // Linear search by reference that stops at the first match.
            for (int i = 0; i < uniqueCount; i++)
            {
              if (!ReferenceEquals(effect, uniqueEffects[i].mEffect)) { continue; }

              _uniqueEffectUsage[i] = true;
              break;
            }
          }
        }
      }
    }



    /// <summary>
    /// Compares effect URLs ordinally, and technique names when the URLs match; ordinal comparison
    /// keeps the order independent of culture.
    /// </summary>
    private static int CompareMaterialRenderers(MaterialRenderer _materialRendererA,
      MaterialRenderer _materialRendererB)
    {
      Material matA = _materialRendererA.GetMaterial();
      Material matB = _materialRendererB.GetMaterial();

      int result = String.CompareOrdinal(matA.mEffectUrl, matB.mEffectUrl);
      if (result == 0) { return String.CompareOrdinal(matA.mTechnique.Name, matB.mTechnique.Name); }

      return result;
    }
  }
}
