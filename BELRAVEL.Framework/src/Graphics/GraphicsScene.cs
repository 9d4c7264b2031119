/*
 * Keeps a fixed-capacity scene of directional lights, static models, dynamic models and skeletal
 * animations, and turns it each frame into a RenderedScene that it hands to the scene renderer
 * manager. Objects come from preallocated containers. Static models are also indexed in a
 * bounding-sphere tree, while dynamic models are culled by their own spheres, recomputed every
 * rendered frame. Update runs in a fixed order: advance animation clocks, cull into render lists
 * while flagging the animations that need a pose, pose and push skinning matrices, then push
 * caster and visible models into the renderer's write buffer. Each parallel stage splits work by
 * even and odd index between the calling thread and one coworker, and the tasks share the pose
 * flag array and a skinning matrix table in which slot 0 is the identity pose and slot i+1 belongs
 * to animation container index i.
 */
using System;
using System.Collections.Generic ;
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Graphics ;
using Microsoft.Xna.Framework.Content ;
using BELRAVEL.Dynamics ;
using BELRAVEL.Graphics ;
using BELRAVEL.Graphics.Materials ;
using BELRAVEL.Graphics.OctTree ;
using BELRAVEL.Content ;
using GraphicsDevice = Microsoft.Xna.Framework.Graphics.GraphicsDevice ;

namespace BELRAVEL.Framework.Graphics
{
  //**************************************************************
  // request objects
  // i.e. models
  //**************************************************************
  public sealed partial class GraphicsScene
  {
    //**************************************************************
    //**************************************************************
    private readonly Vector3[] mViewFrustumCorners ;
    /// <summary>
    /// Eight-entry corner buffers for the two shadow cascades, allocated once in the constructor so
    /// no per-frame allocation is needed for them.
    /// </summary>
    private readonly Vector3[] mViewFrustumCorners_CascadeOne ;
    private readonly Vector3[] mViewFrustumCorners_CascadeTwo ;
    /// <summary>
    /// Owns the double-buffered RenderedScene channel; Update and PushEmptyScene write into its
    /// WriteBuffer and then push this renderer to the manager's channel.
    /// </summary>
    private readonly SceneRenderer mSceneRenderer ;
    //**************************************************************
    //**************************************************************
    private readonly PreAllocatedContainer<SceneDirectionalLight> mSceneDirectionalLights ;
    /// <summary>
    /// Fixed-size pools; a model's mContainerIndex is its slot here, and the static model index
    /// also selects its entry in the tree's visibility flag array.
    /// </summary>
    private readonly PreAllocatedContainer<StaticModel> mStaticModels ;
    private readonly PreAllocatedContainer<DynamicModel> mDynamicModels ;
    /// <summary>
    /// Filled for the camera frustum with models that have every RenderOptions.Visible bit set;
    /// PushRenderedModelsTask reads only this list.
    /// </summary>
    private readonly RenderLists mMainRenderLists ;
    /// <summary>
    /// Per-cascade shadow caster lists, read by PushShadowCasterModels with the matching light
    /// projection matrix.
    /// </summary>
    private readonly RenderLists mCasterRenderLists_CascadeOne ;
    private readonly RenderLists mCasterRenderLists_CascadeTwo ;
    //**************************************************************
    // used for animation processing
    //**************************************************************
    private readonly bool[] mAnimationPoseFlagArray ;
    /// <summary>
    /// Indexed by mAnimationIndexPlusOne: slot 0 is the identity pose used by unanimated models,
    /// slot i+1 serves animation container index i, so its length is the animation maximum plus
    /// one.
    /// </summary>
    private readonly Matrix[][] mPushedSkinningTransforms ;
    /// <summary>
    /// Animations are built by CreateAnimation, which hands each slot its own buffers from
    /// mAnimationDataPool.
    /// </summary>
    private readonly PreAllocatedContainer<Animation> mAnimations ;
    /// <summary>
    /// Rebuilt every frame with the animations that are in use and have a clip; the update and
    /// skinning tasks both read it and split it by index parity.
    /// </summary>
    private readonly Pile<Animation> mAnimationWorkList ;
    private readonly AnimationDataPool mAnimationDataPool ;
    /// <summary>
    /// SetMaterials also forwards the dictionary to the scene renderer, so assigning this field
    /// directly leaves the renderer with the old materials.
    /// </summary>
    public Dictionary<string, Material> mMaterials ;
    /// <summary>
    /// Must be set before Update runs with rendering enabled, since camera matrices are read from
    /// it unconditionally in that branch.
    /// </summary>
    public SceneCamera mCamera ;
    /// <summary>
    /// While false, Update still advances animation clocks but builds and delivers no frame.
    /// </summary>
    public bool mRenderEnabled ;
    /// <summary>
    /// Reassigned from the camera's view-projection matrix each rendered frame and used for culling
    /// in BuildRenderLists.
    /// </summary>
    private BoundingFrustum mViewFrustum ;
    private BoundingFrustum mLightFrustum ;

    //**************************************************************
    //**************************************************************
    private readonly SpacePartitionManager mSpacePartitionManager ;
    //**************************************************************
    //**************************************************************
    private readonly ThreadWorker mThreadCoworker ;
    //**************************************************************
    //**************************************************************
    private readonly BuildRenderListTask mBuildRenderListTaskA ;
    /// <summary>
    /// Each stage has an A task bound to start index 0 and a B task bound to start index 1, so with
    /// a stride of 2 they cover even and odd indices between them with no overlap.
    /// </summary>
    private readonly BuildRenderListTask mBuildRenderListTaskB ;
    private readonly UpdateAnimationsTask mUpdateAnimationsTaskA ;
    private readonly UpdateAnimationsTask mUpdateAnimationsTaskB ;
    private readonly PushSkinningTransformsTask mPushSkinningTransformsTaskA ;
    private readonly PushSkinningTransformsTask mPushSkinningTransformsTaskB ;
    /// <summary>
    /// Both push tasks write into mMainRenderLists' models only; shadow casters are pushed
    /// separately on the calling thread.
    /// </summary>
    private readonly PushRenderedModelsTask mPushRenderedModelsTaskA ;
    private readonly PushRenderedModelsTask mPushRenderedModelsTaskB ;
    //**************************************************************
    //**************************************************************
    public GraphicsScene( 
        GraphicsDevice _graphicsDevice,
        ref GraphicsSceneParams _sceneParams, 
        ref SpacePartitionParams _spacePartitionParams, 
        ThreadWorker _threadCoworker
        )
    {
      //***********************************************
      //***********************************************
      mThreadCoworker = _threadCoworker ;
      // Rendering stays off until a caller enables it, which also gives time to assign mCamera
      // first.
      mRenderEnabled = false ;
      //***********************************************
      //***********************************************
      mStaticModels = new PreAllocatedContainer<StaticModel>( 
          new CreateContainedObjectCallback<StaticModel>( StaticModel.Create ),
          _sceneParams.mMaxStaticModels 
          ) ;
      mDynamicModels = new PreAllocatedContainer<DynamicModel>( 
          new CreateContainedObjectCallback<DynamicModel>( DynamicModel.Create ),
          _sceneParams.mMaxDynamicModels 
          ) ;
      // The three render lists are sized from the same scene parameters, so the caster lists can
      // hold as many models as the main list.
      mMainRenderLists = new RenderLists( ref _sceneParams ) ;
      mCasterRenderLists_CascadeOne = new RenderLists( ref _sceneParams ) ;
      mCasterRenderLists_CascadeTwo = new RenderLists( ref _sceneParams ) ;
      
      mViewFrustumCorners = new Vector3[8] ;
      mViewFrustumCorners_CascadeOne = new Vector3[8] ;
      mViewFrustumCorners_CascadeTwo = new Vector3[8] ;

      // Placeholder frustums; the view frustum's matrix is replaced each frame before it is used
      // for culling.
      mViewFrustum = new BoundingFrustum( Matrix.Identity ) ;
      mLightFrustum = new BoundingFrustum( Matrix.Identity ) ;
      //***********************************************
      //***********************************************
      ushort maxAnimationCount = _sceneParams.mMaxAnimations ;
      // Created before mAnimations because the container calls CreateAnimation for each slot,
      // which indexes into this pool's per-slot arrays.
      mAnimationDataPool = new AnimationDataPool( maxAnimationCount ) ;

      // One extra entry so index 0 can stand for models with no animation; BuildRenderListTask
      // writes at mAnimationIndexPlusOne without a range check, so that value must stay within 0
      // to the maximum.
      mAnimationPoseFlagArray = new bool[maxAnimationCount+1] ;
      Array.Clear( mAnimationPoseFlagArray, 0, mAnimationPoseFlagArray.Length ) ;

      // Rows are filled in UpdateAnimations every frame, so they start out null until the first
      // Update.
      mPushedSkinningTransforms = new Matrix[maxAnimationCount+1][] ;
      mAnimations = new PreAllocatedContainer<Animation>( 
          new CreateContainedObjectCallback<Animation>( CreateAnimation ),
          maxAnimationCount
          ) ;
      // Capacity equals the animation maximum, which is enough since at most every animation slot
      // is pushed once per frame.
      mAnimationWorkList = new Pile<Animation>( maxAnimationCount ) ;
      //***********************************************
      //***********************************************
      mSceneDirectionalLights = new PreAllocatedContainer<SceneDirectionalLight>(
          new CreateContainedObjectCallback<SceneDirectionalLight>( SceneDirectionalLight.Create ),
          _sceneParams.mMaxDirectionalLights 
          ) ;
      //***********************************************
      //***********************************************
      mSpacePartitionManager = new SpacePartitionManager( 
          _sceneParams.mMaxStaticModels, ref _spacePartitionParams 
          ) ;
      //***********************************************
      //***********************************************
      mBuildRenderListTaskA = new BuildRenderListTask( mStaticModels, 
          mDynamicModels, mAnimationPoseFlagArray, 0 ) ;
      // The render list, skinning and model tasks share the pose flag array and skinning matrix
      // table by reference, so one thread's writes are seen by the other within the frame.
      mBuildRenderListTaskB = new BuildRenderListTask( mStaticModels, 
          mDynamicModels, mAnimationPoseFlagArray, 1 ) ;
      mUpdateAnimationsTaskA = new UpdateAnimationsTask( 
          mAnimationWorkList, 0 ) ;
      mUpdateAnimationsTaskB = new UpdateAnimationsTask( 
          mAnimationWorkList, 1 ) ;
      mPushSkinningTransformsTaskA = new PushSkinningTransformsTask( 
          mAnimationWorkList, mAnimationPoseFlagArray, 
          mPushedSkinningTransforms, 0 ) ;
      mPushSkinningTransformsTaskB = new PushSkinningTransformsTask( 
          mAnimationWorkList, mAnimationPoseFlagArray, 
          mPushedSkinningTransforms, 1 ) ;
      // Both push tasks are bound to the main render lists for their whole lifetime; only the
      // rendered scene and light matrices change per frame.
      mPushRenderedModelsTaskA = new PushRenderedModelsTask( mMainRenderLists, mPushedSkinningTransforms, 0 ) ;
      mPushRenderedModelsTaskB = new PushRenderedModelsTask( mMainRenderLists, mPushedSkinningTransforms, 1 ) ;
      //***********************************************
      //***********************************************
      mSceneRenderer = new SceneRenderer( _graphicsDevice, _sceneParams.mMaxRenderedModels, 
          _sceneParams.mMaxCasterModels,
          _sceneParams.mMaxRenderedAnimations,
          _sceneParams.mMaxDirectionalLights ) ;
    } 

    //**************************************************************
    //**************************************************************
    public int DirectionalLightCount { 
      get { 
        // Counts slots currently handed out, not the capacity given in the scene parameters.
        return mSceneDirectionalLights.GetUsedCount() ;
      }
    }

    //**************************************************************
    //**************************************************************
    public int StaticModelCount { 
      get { 
        return mStaticModels.GetUsedCount() ;
      }
    }

    //**************************************************************
    //**************************************************************
    public int DynamicModelCount { 
      get { 
        return mDynamicModels.GetUsedCount() ;
      }
    }

    //**************************************************************
    //**************************************************************
    public int AnimationCount { 
      get { 
        return mAnimations.GetUsedCount() ;
      }
    }

    //**************************************************************
    //**************************************************************
    public bool AreDirectionalLightsMaxed()
    {
      // Callers can check this before AddDirectionalLight, whose result comes straight from
      // GetFreeObject on the container.
      return mSceneDirectionalLights.IsFull() ;
    }

    //**************************************************************
    //**************************************************************
    public bool AreStaticModelsMaxed()
    {
      return mStaticModels.IsFull() ;
    }

    //**************************************************************
    //**************************************************************
    public bool AreDynamicModelsMaxed()
    {
      return mDynamicModels.IsFull() ;
    }

    //**************************************************************
    //**************************************************************
    public bool AreAnimationsMaxed()
    {
      return mAnimations.IsFull() ;
    }

    //**************************************************************
    //**************************************************************
    public SceneDirectionalLight AddDirectionalLight( 
        ref Vector3 _position,
        ref Vector3 _ambientColor,
        ref Vector3 _color
        )
    {
      // The light only stores position and colors; the direction used for shading is derived from
      // the position each frame in Update.
      SceneDirectionalLight result = mSceneDirectionalLights.GetFreeObject() ;
      result.mPosition = _position ;
      result.mAmbientColor = _ambientColor ;
      result.mColor = _color ;
      return result ;
    }

    //**************************************************************
    //**************************************************************
    public StaticModel AddStaticModel( Model _model, string[] _meshPartNames, 
        bool _skinned, RenderOptions _renderOptions, ref BoundingSphere _boundingSphere, 
        ref Transform _transform
        )
    {
      // Every field is reset here because the slot may still hold data from a model removed
      // earlier.
      StaticModel result = mStaticModels.GetFreeObject() ;
      result.mModel = _model ;
      result.mRenderOptions = _renderOptions ;
      //*************************************************************
      //*************************************************************
      Array.Clear( result.mMeshPartNames, 0, BELRAVELModel.MaxMeshPartsSupported ) ;
      _meshPartNames.CopyTo( result.mMeshPartNames, 0 ) ;
      result.ClearMaterials() ;
      result.mTransform = _transform ;
      result.mBoundingSphere = _boundingSphere ;
      // Zero means no animation, which points the model at the identity pose in slot 0 of the
      // skinning table.
      result.mAnimationIndexPlusOne = 0 ;
      result.mSkinned = _skinned ;
      //*************************************************************
      //*************************************************************
      Transform.Apply( ref result.mBoundingSphere, ref _transform, 
          ref result.mTransformedBoundingSphere ) ;
      // Only static models go into the tree; its leaf lists hold the container index, which later
      // selects this model's entry in the visibility flag array.
      mSpacePartitionManager.Insert( result, ref result.mTransformedBoundingSphere ) ;
      return result ;
    }

    //**************************************************************
    //**************************************************************
    public Animation AddAnimation()
    {
      Animation result = mAnimations.GetFreeObject() ;
      // New animations start playing; a clip is still needed before UpdateAnimations puts it on
      // the work list.
      result.SetPlayState( true ) ;
      return result ;
    }

    //**************************************************************
    //**************************************************************
    public DynamicModel AddDynamicModel( Model _model, string[] _meshPartNames, 
        bool _skinned, RenderOptions _renderOptions, TransformedObject _transformedObject, 
        ref BoundingSphere _boundingSphere
        )
    {
      // Dynamic models are not inserted into the tree; their world sphere is recomputed from the
      // transformed object's display transform each rendered frame.
      DynamicModel result = mDynamicModels.GetFreeObject() ;
      result.mModel = _model ;
      result.mRenderOptions = _renderOptions ;
      result.mBoundingSphere = _boundingSphere ;
      result.mAnimationIndexPlusOne = 0 ;
      result.mSkinned = _skinned ;
      //****************************************************
      //****************************************************
      Array.Clear( result.mMeshPartNames, 0, BELRAVELModel.MaxMeshPartsSupported ) ;
      _meshPartNames.CopyTo( result.mMeshPartNames, 0 ) ;
      result.ClearMaterials() ;
      // The model keeps a reference to the transformed object and reads its current display
      // transform at render time, so moving the object needs no call on the scene.
      result.mTransformedObject = _transformedObject ;
      return result ;
    }

    //**************************************************************
    //**************************************************************
    public void ReinsertStaticModel( StaticModel _staticModel, 
        ref Transform _transform )
    {
      // The old tree references must be released first, otherwise the model would still be marked
      // from the leaves of its old position.
      _staticModel.RemoveFromOctTree() ;
      _staticModel.mTransform = _transform ;
      // Recomputes the world sphere from the new transform before reinsertion, matching what
      // AddStaticModel does.
      Transform.Apply( ref _staticModel.mBoundingSphere, ref _transform, 
          ref _staticModel.mTransformedBoundingSphere ) ;
      mSpacePartitionManager.Insert( _staticModel, 
          ref _staticModel.mTransformedBoundingSphere ) ;
    }

    //**************************************************************
    //**************************************************************
    public void Remove( SceneDirectionalLight _dirLight )
    {
      // Frees by stored container index, so passing an object from a different scene would free
      // the wrong slot.
      mSceneDirectionalLights.FreeObject( _dirLight.mContainerIndex ) ;
    }

    //**************************************************************
    //**************************************************************
    public void Remove( Animation _animation )
    {
      // Detaches the animation data before the slot is released so a later AddAnimation does not
      // inherit the old clip data.
      _animation.SetAnimationData( null ) ;
      mAnimations.FreeObject( _animation.mContainerIndex ) ;
    }

    //**************************************************************
    //**************************************************************
    public void Remove( StaticModel _staticModel )
    {
      // Tree removal comes first so the slot's index is no longer reachable through the tree when
      // the slot is reused.
      _staticModel.RemoveFromOctTree() ;
      mStaticModels.FreeObject( _staticModel.mContainerIndex ) ;
    }

    //**************************************************************
    //**************************************************************
    public void Remove( DynamicModel _dynamicModel )
    {
      // No tree work is needed because dynamic models are never inserted into it.
      mDynamicModels.FreeObject( _dynamicModel.mContainerIndex ) ;
    }

    //**************************************************************
    //**************************************************************
    public void SetMaterials( Dictionary<string, Material> _materials )
    {
      // Keeps the scene and the renderer pointing at the same dictionary instance.
      mMaterials = _materials ;
      mSceneRenderer.SetMaterials( _materials ) ;
    }

    //**************************************************************
    //**************************************************************
    public void ClearAll()
    {
      // Walks every slot of each container up to its full capacity and removes only those flagged
      // in use, going through the same Remove overloads so tree references and animation data are
      // released.
      PreAllocatedContainer<StaticModel> staticModels = mStaticModels ;
      StaticModel[] staticModelArray = staticModels.mObjects ;
      int staticModelCount = staticModelArray.Length ;
      for( int i=0; i<staticModelCount ;i++ )
      {
        if( staticModels.mUsedList[i] )
        {
          Remove( staticModelArray[i] ) ;
        }
      }
      PreAllocatedContainer<DynamicModel> dynamicModels = mDynamicModels ;
      DynamicModel[] dynamicModelArray = dynamicModels.mObjects ;
      int dynamicModelCount = dynamicModelArray.Length ;
      for( int i=0; i<dynamicModelCount ;i++ )
      {
        if( dynamicModels.mUsedList[i] )
        {
          Remove( dynamicModelArray[i] ) ;
        }
      }
      // Animations are cleared after the models that may reference them by index.
      PreAllocatedContainer<Animation> animations = mAnimations ;
      Animation[] animationArray = animations.mObjects ;
      int animationCount = animationArray.Length ;
      for( int i=0; i<animationCount ;i++ )
      {
        if( animations.mUsedList[i] )
        {
          Remove( animationArray[i] ) ;
        }
      }
      PreAllocatedContainer<SceneDirectionalLight> directionalLights = mSceneDirectionalLights ;
      SceneDirectionalLight[] directionalLightArray = directionalLights.mObjects ;
      int directionalLightCount = directionalLightArray.Length ;
      for( int i=0; i<directionalLightCount; i++ )
      {
        if( directionalLights.mUsedList[i] )
        {
          Remove( directionalLightArray[i] ) ;
        }
      }
    }

    //**************************************************************
    //**************************************************************
    public void PushEmptyScene()
    {
      // Empties the write buffer's lights, skinning transforms and models without touching camera
      // data, then delivers it so the renderer draws an empty frame.
      RenderedScene renderedScene = mSceneRenderer.mSceneChannel.WriteBuffer ;
      renderedScene.mDirectionalLights.Clear() ;
      renderedScene.mSkinningTransforms.Clear() ;
      renderedScene.mCasterModels.Clear() ;
      renderedScene.mModels.Clear() ;
      SceneRendererManager sceneRendererManager = 
        Singleton<SceneRendererManager>.GetInstance() ;
      // Delivery is a push of this scene's renderer onto the manager's channel; the frame content
      // itself stays in mSceneChannel.WriteBuffer.
      sceneRendererManager.mSceneRendererChannel.WriteBuffer.Push( mSceneRenderer ) ;
    }

    //**************************************************************
    //**************************************************************
    public void Update( ref float _deltaTime )
    {
      Profiler profiler = Singleton<Profiler>.GetInstance() ;
      //***********************************************
      // setup
      //***********************************************
      ThreadWorker threadCoworker = mThreadCoworker ;
      // The outer profiler tag spans the whole update, with nested tags for each stage.
      using( ProfileTag profileTag = profiler.OpenTag( "Scene Update" ) )
      {
        //***********************************************
        //***********************************************
        using( ProfileTag updateAnimationsTag = profiler.OpenTag( "UpdateAnimations" ) )
        {
          // Runs whether or not rendering is enabled, so animation clocks keep advancing while the
          // scene is hidden.
          UpdateAnimations( ref _deltaTime ) ;
        }
        //------------------------------------
        if( mRenderEnabled )
        {
          //***********************************************
          //***********************************************
          Array.Clear( mAnimationPoseFlagArray, 0, mAnimationPoseFlagArray.Length ) ;
          // Must run before culling, because BuildRenderListTask tests dynamic models against the
          // spheres computed here.
          UpdateBoundingSpheres() ;
          //***********************************************
          //***********************************************
          RenderedScene renderedScene = mSceneRenderer.mSceneChannel.WriteBuffer ;
          //***********************************************
          // create per-frame camera data
          //***********************************************
          SceneCamera camera = mCamera ;
          camera.GetPosition( out renderedScene.mCameraData.mPosition ) ;
          camera.GetFarClipZ( out renderedScene.mCameraData.mFarClipZ ) ;
          // Stores the reciprocal so per-pixel work can multiply instead of divide; e.g. a far
          // clip of 1000 gives 0.001.
          renderedScene.mCameraData.mInverseFarClipZ = 1.0f / renderedScene.mCameraData.mFarClipZ ;
          camera.GetProjectionMatrix( out renderedScene.mCameraData.mProjectionMatrix ) ;
          camera.GetViewMatrix( out renderedScene.mCameraData.mViewMatrix ) ;
          // XNA matrices use row vectors, so view times projection gives the combined
          // view-projection in that order.
          Matrix.Multiply( ref renderedScene.mCameraData.mViewMatrix,
              ref renderedScene.mCameraData.mProjectionMatrix,
              out renderedScene.mCameraData.mViewProjectionMatrix ) ;
          Matrix.Invert( ref renderedScene.mCameraData.mProjectionMatrix, 
              out renderedScene.mCameraData.mInverseProjectionMatrix ) ;
          // The inverse view-projection is derived from the product just computed, so the multiply
          // must come before it.
          Matrix.Invert( ref renderedScene.mCameraData.mViewProjectionMatrix, 
              out renderedScene.mCameraData.mInverseViewProjectionMatrix ) ;
          // The same matrix drives culling here and is copied into each PushRenderedModelsTask's
          // own frustum.
          mViewFrustum.Matrix = renderedScene.mCameraData.mViewProjectionMatrix ;
          //***********************************************
          // create per-frame light data
          //***********************************************
          PreAllocatedPile<RenderedDirectionalLight> lights = renderedScene.mDirectionalLights ;
          // Lights are rebuilt every frame from the used slots of the light container, in slot
          // order.
          lights.Clear() ;
          SceneDirectionalLight[] sceneLights = mSceneDirectionalLights.mObjects ;
          unsafe
          {
            // Pinning the used-flag array lets the loop read it through a raw pointer for the
            // duration of the gather.
            fixed( bool* thisLightUsedFlag = mSceneDirectionalLights.mUsedList )
            {
              int lightCount = sceneLights.Length ;
              for( int i=0; i<lightCount; ++i )
              {
                if( thisLightUsedFlag[i] )
                {
                  SceneDirectionalLight sceneLight = sceneLights[i] ;
                  RenderedDirectionalLight renderedLight ;
                  lights.Push( out renderedLight ) ;
                  renderedLight.mColor = sceneLight.mColor ;
                  renderedLight.mAmbientColor = sceneLight.mAmbientColor ;
                  //*******************************************
                  // create direction via normalizing (0-Position) because
                  // GLSL is sensitive to gross precision offsets
                  //*******************************************
                  Vector3 origin = Vector3.Zero ; //0,0,0
                  // Subtracting the zero origin leaves the position itself, so the direction is
                  // the normalized light position; e.g. a light at (0, 10, 0) gets direction (0,
                  // 1, 0).
                  Vector3.Subtract( ref sceneLight.mPosition, ref origin, out renderedLight.mDirection ) ;
                  renderedLight.mDirection.Normalize() ;
                } 
              }
            }
          }
          //***********************************************
          // build render list with reference geometry
          //***********************************************
          BuildRenderLists( mViewFrustum, mMainRenderLists, 
              RenderOptions.Visible ) ;
          //***********************************************
          //***********************************************
          int lightProjectionCount = renderedScene.mDirectionalLights.Count ;
          // Identity stands in when there are no lights, so the push tasks still receive defined
          // cascade matrices.
          Matrix lightProjectionMatrixCascadeOne = Matrix.Identity ;
          Matrix lightProjectionMatrixCascadeTwo = Matrix.Identity ;
          if( lightProjectionCount > 0 )
          {
            // Called only when at least one light was gathered; it supplies both cascade light
            // projection matrices and stores the cascade split distance in the camera data.
            BuildCasterRenderLists( out lightProjectionMatrixCascadeOne,
                out lightProjectionMatrixCascadeTwo,
                out renderedScene.mCameraData.mCascadedFrustumSplitDistance ) ; 
          }
          //***********************************************
          // push skinning transforms
          //***********************************************
          using( ProfileTag pushSkinningTransformsTag = profiler.OpenTag( "PushSkinningTransforms" ) )
          {
            // Skinning push must finish before models are pushed, because each rendered model
            // copies its row of mPushedSkinningTransforms.
            renderedScene.mSkinningTransforms.Clear() ;
            PushSkinningTransformsTask pushSkinningTransformsTaskA = mPushSkinningTransformsTaskA ;
            PushSkinningTransformsTask pushSkinningTransformsTaskB = mPushSkinningTransformsTaskB ;
            pushSkinningTransformsTaskA.mRenderedScene = renderedScene ;
            pushSkinningTransformsTaskB.mRenderedScene = renderedScene ;
            // The odd half goes to the coworker first, the even half runs on this thread, and
            // Synchronize waits for the coworker before the skinning table is read.
            threadCoworker.EnqueueTask( pushSkinningTransformsTaskB ) ;
            pushSkinningTransformsTaskA.Execute() ;
            threadCoworker.Synchronize() ;
          }
          //***********************************************
          // push models
          //***********************************************
          using( ProfileTag pushModelsTag = profiler.OpenTag( "PushModels" ) )
          {
            //***********************************************
            // caster models
            // must push shadow casters first to
            // render over them
            //***********************************************
            PreAllocatedPile<CasterModel> casterModels = renderedScene.mCasterModels ;
            casterModels.Clear() ;
            if( lightProjectionCount > 0 )
            {
              PushShadowCasterModels( mCasterRenderLists_CascadeOne, 
                  ref lightProjectionMatrixCascadeOne, casterModels ) ;
              // Records where cascade two entries begin in the shared caster pile; e.g. 12 cascade
              // one casters put cascade two at index 12.
              renderedScene.mCasterModelNextViewportIndex = casterModels.Count ;
              PushShadowCasterModels( mCasterRenderLists_CascadeTwo, 
                  ref lightProjectionMatrixCascadeTwo, casterModels ) ;
            }
            // Both push tasks append to this pile concurrently through ThreadSafePush, so model
            // order within it interleaves the two halves.
            renderedScene.mModels.Clear() ;
            PushRenderedModelsTask pushRenderedModelsTaskA = mPushRenderedModelsTaskA ;
            PushRenderedModelsTask pushRenderedModelsTaskB = mPushRenderedModelsTaskB ;
            // Copies of the cascade matrices go into each task so both threads read their own
            // fields.
            pushRenderedModelsTaskA.mLightProjectionCascadeOneMatrix = lightProjectionMatrixCascadeOne ;
            pushRenderedModelsTaskB.mLightProjectionCascadeOneMatrix = lightProjectionMatrixCascadeOne ;
            pushRenderedModelsTaskA.mLightProjectionCascadeTwoMatrix = lightProjectionMatrixCascadeTwo ;
            pushRenderedModelsTaskB.mLightProjectionCascadeTwoMatrix = lightProjectionMatrixCascadeTwo ;
            pushRenderedModelsTaskA.mRenderedScene = renderedScene ;
            pushRenderedModelsTaskB.mRenderedScene = renderedScene ;
            threadCoworker.EnqueueTask( pushRenderedModelsTaskB ) ;
            pushRenderedModelsTaskA.Execute() ;
            threadCoworker.Synchronize() ;
          }
          //***********************************************
          // deliver frame
          //***********************************************
          SceneRendererManager sceneRendererManager =
            Singleton<SceneRendererManager>.GetInstance() ;
          // Delivers the frame only after both push tasks have been synchronized.
          sceneRendererManager.mSceneRendererChannel.WriteBuffer.Push( mSceneRenderer ) ;
        }
      }
    }

    
    //**************************************************************
    //**************************************************************
    private void PushShadowCasterModels( RenderLists _casterRenderList, 
        ref Matrix _lightProjectionMatrix, PreAllocatedPile<CasterModel> _casterModels )
    {
      //***************************************************
      //***************************************************
      Matrix[][] pushedSkinningTransforms = mPushedSkinningTransforms ;
      //***************************************************
      //***************************************************
      Pile<StaticModel> staticModels = _casterRenderList.mStaticModels ;
      // Casters are pushed on the calling thread; if the caster pile fills, Push fails and the
      // loop stops, dropping the rest of the static list and leaving dynamic casters still to try.
      int staticModelCount = staticModels.Count ;
      for( int i=0; i<staticModelCount ;++i )
      {
        CasterModel casterModel ;
        if( !_casterModels.Push( out casterModel ) )
        {
          break ;
        }
        StaticModel staticModel = staticModels[i] ;
        casterModel.mModel = staticModel.mModel ;
        Matrix worldMatrix = new Matrix() ;
        // Static casters use their stored transform with scale included, unlike SetPositionData
        // which builds the rotation part without scale first.
        staticModel.mTransform.ToMatrix( ref worldMatrix ) ;
        Matrix.Multiply( ref worldMatrix, ref _lightProjectionMatrix, 
            out casterModel.mWorldLightProjectionMatrix ) ;
        casterModel.mSkinned = staticModel.mSkinned ;
        // The caster shares the skinning row of its animation slot, or the identity row when the
        // index is zero.
        casterModel.mSkinningTransforms = 
          pushedSkinningTransforms[staticModel.mAnimationIndexPlusOne] ;
      }
      Pile<DynamicModel> dynamicModels = _casterRenderList.mDynamicModels ;
      int dynamicModelCount = dynamicModels.Count ;
      for( int i=0; i<dynamicModelCount ;++i )
      {
        CasterModel casterModel ;
        if( !_casterModels.Push( out casterModel ) )
        {
          break ;
        }
        DynamicModel dynamicModel = dynamicModels[i] ;
        casterModel.mModel = dynamicModel.mModel ;
        Matrix worldMatrix = new Matrix() ;
        // Dynamic casters read the display transform of their transformed object at push time.
        dynamicModel.mTransformedObject.mDisplayTransform.ToMatrix( ref worldMatrix ) ;
        Matrix.Multiply( ref worldMatrix, ref _lightProjectionMatrix,
            out casterModel.mWorldLightProjectionMatrix ) ;
        casterModel.mSkinned = dynamicModel.mSkinned ;
        casterModel.mSkinningTransforms = 
          pushedSkinningTransforms[dynamicModel.mAnimationIndexPlusOne] ;
      }
    }

    //**************************************************************
    //**************************************************************
    private static void ScaleSegment( ref Vector3 _start, 
        ref Vector3 _end, ref float _scale, out Vector3 _newEnd
        )
    {
      // Rescales the segment's length about its start point; e.g. start (0,0,0), end (0,0,10) and
      // scale 0.5 give a new end of (0,0,5).
      Vector3 segment ;
      Vector3.Subtract( ref _end, ref _start, out segment ) ;
      // The length is taken before normalizing, because Normalize overwrites the segment with a
      // unit vector.
      float newLength = segment.Length() * _scale ;
      segment.Normalize() ;
      Vector3.Multiply( ref segment, newLength, out segment ) ;
      Vector3.Add( ref _start, ref segment, out _newEnd ) ;
    }

    //**************************************************************
    //**************************************************************
    private void UpdateAnimations( ref float _deltaTime )
    {
      // Every row of the skinning table starts the frame as the shared identity pose, so any slot
      // not replaced later this frame renders unposed.
      Matrix[] identityPoseSkinningMatrices = RenderedScene.IdentitySkinningTransforms ;
      Matrix[][] pushedSkinningTransforms = mPushedSkinningTransforms ;
      pushedSkinningTransforms[0] = identityPoseSkinningMatrices ;
      //***********************************************
      // extract valid animation data
      // build work list
      //***********************************************
      Pile<Animation> workPile = mAnimationWorkList ;
      // The work pile is rebuilt from scratch, so animations removed or left without a clip since
      // the last frame drop out.
      workPile.Clear() ;
      Animation[] animationArray = mAnimations.mObjects ;
      unsafe
      {
        fixed( bool* thisAnimationIsInUse = mAnimations.mUsedList )
        {
          //***********************************************
          // update animation
          //***********************************************
          int animationCount = animationArray.Length ;
          for( int i=0; i<animationCount ;++i )
          {
            Animation animation = animationArray[i] ;
            // The reset covers every slot, used or not, using slot i+1 for container index i to
            // keep slot 0 for unanimated models.
            pushedSkinningTransforms[i+1] = identityPoseSkinningMatrices ;
            bool hasClip = animation.HasClip() ;
            int inUseInt = BELRAVELUtil.BoolToInt(thisAnimationIsInUse + i) ;
            int hasClipInt = BELRAVELUtil.BoolToInt(&hasClip) ;
            // Branch-free AND of the two flags: the animation is queued only when it is both in
            // use and has a clip.
            if( ( inUseInt & hasClipInt ) != 0 )
            {
              workPile.Push( animation ) ;
            }
          }
        }
      }
      //***********************************************
      // perform animation update
      //***********************************************
      ThreadWorker threadCoworker = mThreadCoworker ;
      UpdateAnimationsTask updateAnimationsA = mUpdateAnimationsTaskA ;
      UpdateAnimationsTask updateAnimationsB = mUpdateAnimationsTaskB ;
      updateAnimationsA.mDeltaTime = _deltaTime ;
      updateAnimationsB.mDeltaTime = _deltaTime ;
      // The coworker takes the odd work indices while this thread does the even ones; Synchronize
      // ensures every clip state is advanced before culling and posing.
      threadCoworker.EnqueueTask( updateAnimationsB ) ;
      updateAnimationsA.Execute() ;
      threadCoworker.Synchronize() ;
    }

    //**************************************************************
    //**************************************************************
    unsafe private void UpdateBoundingSpheres()
    {
      DynamicModel[] dynamicModelArray = mDynamicModels.mObjects ;
      fixed( bool* 
          thisDynamicModelIsUsed =        mDynamicModels.mUsedList )
      {
        int dynamicModelCount = dynamicModelArray.Length ;
        for( int i=0; i<dynamicModelCount; ++i )
        {
          DynamicModel dynamicModel = dynamicModelArray[i] ;
          // Masks out the Visible bit of the render options; a nonzero result marks the model for
          // a sphere update.
          int thatDynamicModelNeedsUpdated = ( (byte)dynamicModel.mRenderOptions & 
              (byte)RenderOptions.Visible ) ;
          // Only used dynamic models with the Visible bit get a new world sphere; the others keep
          // whatever sphere they last had.
          if( ( BELRAVELUtil.BoolToInt(thisDynamicModelIsUsed+i) & thatDynamicModelNeedsUpdated ) != 0 )
          {
            // Transforms the local sphere by the current display transform, the same transform
            // PushDynamicModels uses to place the model.
            Transform.Apply( ref dynamicModel.mBoundingSphere,
                ref dynamicModel.mTransformedObject.mDisplayTransform, 
                ref dynamicModel.mTransformedBoundingSphere ) ;
          }
        }
      }
    }
    
    //**************************************************************
    //**************************************************************
    private void BuildRenderLists( BoundingFrustum _viewFrustum, 
        RenderLists _renderLists, RenderOptions _renderOptions )
    {
      Profiler profiler = Singleton<Profiler>.GetInstance() ;
      //***********************************************
      // compute visible static models
      //***********************************************
      bool[] staticModelRenderFlagArray ;
      using( ProfileTag profileTag = profiler.OpenTag( "GetRenderFlagArray" ) )
      {
        // The flag array marks static models found in tree leaves that touch the frustum; the
        // tasks still test each marked model's own sphere.
        staticModelRenderFlagArray = mSpacePartitionManager.
          GetFlagArray( _viewFrustum ) ;
      }
      //***********************************************
      //***********************************************
      ThreadWorker threadCoworker = mThreadCoworker ;
      BuildRenderListTask taskA = mBuildRenderListTaskA ;
      BuildRenderListTask taskB = mBuildRenderListTaskB ;
      // Both lists are cleared before the tasks start because the tasks only append.
      _renderLists.mStaticModels.Clear() ;
      _renderLists.mDynamicModels.Clear() ;
      // Both tasks get identical inputs and differ only in their fixed start index.
      taskA.mStaticModelRenderFlagArray = staticModelRenderFlagArray ;
      taskB.mStaticModelRenderFlagArray = staticModelRenderFlagArray ;
      taskA.mViewFrustum = _viewFrustum ;
      taskB.mViewFrustum = _viewFrustum ;
      taskA.mRenderLists = _renderLists ;
      taskB.mRenderLists = _renderLists ;
      taskA.mRenderOptions = _renderOptions ;
      taskB.mRenderOptions = _renderOptions ;

      using( ProfileTag profileTag = profiler.OpenTag( "BuildRenderLists" ) )
      {
        // The coworker runs the odd indices while this thread runs the even ones, and Synchronize
        // makes the filled lists and pose flags visible before Update continues.
        threadCoworker.EnqueueTask( taskB ) ;
        taskA.Execute() ;
        threadCoworker.Synchronize() ;
      }
    }

    //**************************************************************
    //**************************************************************
    private Animation CreateAnimation( ushort _containerIndex )
    {
      // Called by the animation container once per slot during construction; each animation gets
      // the pool's keyframe map data and skinning transforms at its own index.
      return new Animation( _containerIndex,
          mAnimationDataPool.mKeyframeMapData[_containerIndex],
          mAnimationDataPool.mSkinningTransforms[_containerIndex] ) ;
    }

    //**************************************************************
    //**************************************************************
    private sealed class BuildRenderListTask : ITask
    {
      //**************************************************
      //**************************************************
      private readonly PreAllocatedContainer<StaticModel> mStaticModels ;
      private readonly PreAllocatedContainer<DynamicModel> mDynamicModels ;
      /// <summary>
      /// Shared with the scene; set to true at a model's animation slot when that model passes
      /// culling, and both tasks may write true to the same slot.
      /// </summary>
      private readonly bool[] mPoseFlagArray ;
      /// <summary>
      /// Zero or one, so the two tasks walk even and odd container slots respectively.
      /// </summary>
      private readonly int mArrayStartIndex ;
      //**************************************************
      //**************************************************
      public bool[] mStaticModelRenderFlagArray ;
      public RenderLists mRenderLists ;
      public RenderOptions mRenderOptions ;
      public BoundingFrustum mViewFrustum ;
      //**************************************************
      //**************************************************
      public BuildRenderListTask( 
          PreAllocatedContainer<StaticModel> _staticModels, 
          PreAllocatedContainer<DynamicModel> _dynamicModels, 
          bool[] _poseFlagArray, int _arrayStartIndex )
      {
        mStaticModels = _staticModels ;
        mDynamicModels = _dynamicModels ;
        mPoseFlagArray = _poseFlagArray ;
        mArrayStartIndex = _arrayStartIndex ;
      }
      //**************************************************
      //**************************************************
      unsafe public void Execute()
      {
        RenderLists renderLists = mRenderLists ;
        RenderOptions renderOptions = mRenderOptions ;
        BoundingFrustum viewFrustum = mViewFrustum ;
        // Both flag arrays are pinned for the whole pass so they can be read and written through
        // pointers.
        fixed( bool* thisAnimationUsesPose = mPoseFlagArray )
        {
          fixed( bool* renderVisibleSceneModel = mStaticModelRenderFlagArray )
          {
            Pile<StaticModel> staticModels = renderLists.mStaticModels ;
            StaticModel[] staticModelArray = mStaticModels.mObjects ;
            int staticModelCount = staticModelArray.Length ;
            // Static model slots are walked by container index regardless of in-use state; the
            // tree flag stands in for that check since only inserted models can be marked.
            for( int i=mArrayStartIndex; i<staticModelCount; i+=2 )
            {
              StaticModel staticModel = staticModelArray[i] ;
              // Requires every requested option bit to be set; e.g. with Visible requested, a
              // model whose options include Visible plus other bits passes, one without Visible
              // fails.
              bool thisVisibleStaticModel = ( staticModel.mRenderOptions & 
                  renderOptions ) == renderOptions ;
              // Reads the tree's flag at the model's container index, the same index the model was
              // inserted under.
              bool markedByTree = (renderVisibleSceneModel +
                  staticModel.mContainerIndex)[0] ;
              int markedInt = BELRAVELUtil.BoolToInt(&markedByTree) ;
              int visibleInt = BELRAVELUtil.BoolToInt(&thisVisibleStaticModel) ;
              if( ( markedInt & visibleInt ) != 0 )
              {
                  ContainmentType containment ;
                  viewFrustum.Contains( ref staticModel.mTransformedBoundingSphere,
                      out containment ) ;
                  // Intersecting and contained spheres both count; only disjoint ones are culled.
                  if( containment != ContainmentType.Disjoint )
                  {
                    // ThreadSafePush is needed because the other task appends to the same list at
                    // the same time; the pose flag set next is what lets the skinning task pose
                    // this model's animation.
                    staticModels.ThreadSafePush( staticModel ) ;
                    (thisAnimationUsesPose+staticModel.mAnimationIndexPlusOne)[0] = true ;
                  }
              }
            }
          }
          // Dynamic models are not in the tree, so their own in-use flag replaces the tree mark.
          fixed( bool* dynamicModelIsUsed = mDynamicModels.mUsedList )
          {
            Pile<DynamicModel> dynamicModels = renderLists.mDynamicModels ;
            DynamicModel[] dynamicModelArray = mDynamicModels.mObjects ;
            int dynamicModelCount = dynamicModelArray.Length ;
            for( int i=mArrayStartIndex; i<dynamicModelCount; i+=2 )
            {
              DynamicModel dynamicModel = dynamicModelArray[i] ;
              bool thisVisibleDynamicModel = ( dynamicModel.mRenderOptions & 
                  renderOptions ) == renderOptions ;
              int usedInt = BELRAVELUtil.BoolToInt(dynamicModelIsUsed + i) ;
              int visibleInt = BELRAVELUtil.BoolToInt(&thisVisibleDynamicModel) ;
              if( ( usedInt & visibleInt ) != 0 )
              {
                  ContainmentType containment ;
                  viewFrustum.Contains( ref dynamicModel.mTransformedBoundingSphere, 
                      out containment ) ;
                  // Same sphere test as static models, against the sphere computed in
                  // UpdateBoundingSpheres this frame.
                  if( containment != ContainmentType.Disjoint )
                  {
                    dynamicModels.ThreadSafePush( dynamicModel ) ;
                    (thisAnimationUsesPose+dynamicModel.mAnimationIndexPlusOne)[0] = true ;
                  }
              }
            }
          }
        }
      }
    }

    //**************************************************************
    //**************************************************************
    private sealed class SpacePartitionManager
    {
      //************************************************
      //************************************************
      private readonly bool[] mFlagArray ;
      /// <summary>
      /// Reused stack for the depth-first walk in GetFlagArray and also handed to tree insertion.
      /// </summary>
      private readonly Pile<OctTreeNode> mWorkPile ;
      private readonly OctTreeNode mRootOctTreeNode ;

      //************************************************
      //************************************************
      public SpacePartitionManager( int _staticModelCount, ref SpacePartitionParams _params )
      {
        // Pool size assumes up to 20 node references per static model.
        const int estimatedTreeDepth = 20 ;
        mWorkPile = new Pile<OctTreeNode>( estimatedTreeDepth ) ;
        // One flag per static model slot, indexed by container index.
        mFlagArray = new bool[_staticModelCount] ;
        PreAllocatedContainer<OctTreeNodeObject> octTreeNodeObjects = 
          new PreAllocatedContainer<OctTreeNodeObject>( OctTreeNodeObject.Create,
              (ushort)( _staticModelCount * estimatedTreeDepth ) ) ;
        // The per-axis values are the box extent divided by 100 and truncated; e.g. X from -500 to
        // 500 gives 10.
        mRootOctTreeNode = new OctTreeNode( ref _params.mBoundingBox, octTreeNodeObjects,
          (int)((_params.mBoundingBox.Max.X-_params.mBoundingBox.Min.X)/100f),
          (int)((_params.mBoundingBox.Max.Y-_params.mBoundingBox.Min.Y)/100f),
          (int)((_params.mBoundingBox.Max.Z-_params.mBoundingBox.Min.Z)/100f) ) ;
      }

      //************************************************
      //************************************************
      public void Insert( StaticModel _staticModel, ref BoundingSphere _boundingSphere )
      {
        // Tree entries store the model's container index, and the node references are kept on the
        // model so RemoveFromOctTree can undo the insertion.
        mRootOctTreeNode.InsertObjectIntoTree( _staticModel.mContainerIndex, 
            ref _boundingSphere, _staticModel.mOctTreeNodeReferences, mWorkPile ) ;
      }

      //************************************************
      //************************************************
      unsafe public bool[] GetFlagArray( BoundingFrustum _viewFrustum )
      {
        // The same array is cleared and returned on every call, so a result stays valid only until
        // the next call.
        bool[] staticModelFlagArray = mFlagArray ;
        Array.Clear( staticModelFlagArray, 0, staticModelFlagArray.Length ) ;
        Pile<OctTreeNode> workPile = mWorkPile ;
        workPile.Clear() ;
        // The do-while relies on the root being pushed here, so the first pop always has a node.
        workPile.Push( mRootOctTreeNode ) ;
        fixed( bool* renderFlagArray = staticModelFlagArray )
        {
          do
          {
            OctTreeNode currentNode = workPile.Pop() ;
            ContainmentType boundingSphereCollision ;
            _viewFrustum.Contains( ref currentNode.mBoundingSphere, out boundingSphereCollision ) ;
            // A disjoint node is dropped along with its whole subtree, which is where the tree
            // saves work.
            if( boundingSphereCollision != ContainmentType.Disjoint )
            {
              if( currentNode.mIsLeafNode )
              {
                OctTreeNodeObject objectNode = currentNode.mObjectsStart ;
                while( objectNode != null )
                {
                  // Every object listed in a touched leaf is marked; a model spanning several
                  // leaves is simply marked more than once.
                  renderFlagArray[objectNode.mObjectIndex] = true ;
                  objectNode = objectNode.mNext ;
                }
              }
              else
              {
                // Inner nodes push their children so they are tested on later iterations.
                int childNodeCount = currentNode.mChildNodeCount ;
                OctTreeNode[] childNodes = currentNode.mChildNodes ;
                for( int i=0; i<childNodeCount; ++i )
                {
                  workPile.Push( childNodes[i] ) ;
                }
              }
            }
          } while( workPile.Count > 0 ) ;
        }
        return staticModelFlagArray ;
      }
    }
    
    //**************************************************************
    //**************************************************************
    private sealed class PushRenderedModelsTask : ITask
    {
      //**************************************************
      //**************************************************
      private readonly RenderLists mRenderLists ;
      /// <summary>
      /// Set by Update each frame before Execute runs.
      /// </summary>
      public RenderedScene mRenderedScene ;
      private readonly Matrix[][] mPushedSkinningTransforms ;
      public Matrix mLightProjectionCascadeOneMatrix ;
      public Matrix mLightProjectionCascadeTwoMatrix ;
      /// <summary>
      /// Zero or one, selecting the even or odd entries of each render list.
      /// </summary>
      private readonly int mArrayStartIndex ;
      private readonly BoundingFrustum mViewFrustum ;
      //**************************************************
      //**************************************************
      public PushRenderedModelsTask( RenderLists _renderLists,
          Matrix[][] _pushedSkinningTransforms, int _arrayStartIndex )
      {
        mPushedSkinningTransforms = _pushedSkinningTransforms ;
        mArrayStartIndex = _arrayStartIndex ;
        mRenderLists = _renderLists ;
        mRenderedScene = null ;
        mViewFrustum = new BoundingFrustum( Matrix.Identity ) ;
      }
      //**************************************************
      //**************************************************
      public void Execute()
      {
        //**************************************************
        // update frustum for render view
        //**************************************************
        // Each task keeps its own frustum object and refreshes it from this frame's camera data.
        mViewFrustum.Matrix = mRenderedScene.mCameraData.mViewProjectionMatrix ;
        //**************************************************
        // static scene models
        //**************************************************
        PushStaticModels() ;
        //**************************************************
        // physics scene models
        //**************************************************
        PushDynamicModels() ;
      }
      //**************************************************
      //**************************************************
      private void PushStaticModels()
      {
        //**************************************************
        //**************************************************
        RenderedScene renderedScene = mRenderedScene ;
        PreAllocatedPile<RenderedModel> renderedModels = renderedScene.mModels ;
        Matrix[][] pushedSkinningTransforms = mPushedSkinningTransforms ;
        Matrix lightProjMatrixCascadeOne = mLightProjectionCascadeOneMatrix ;
        Matrix lightProjMatrixCascadeTwo = mLightProjectionCascadeTwoMatrix ;
        //**************************************************
        // static scene models
        //----------------------------------------
        Pile<StaticModel> staticSceneModels = mRenderLists.mStaticModels ;
        int modelCount = staticSceneModels.Count ;
        // Strides by two over the culled list, so the two tasks split it evenly and never handle
        // the same model.
        for( int i=mArrayStartIndex; i<modelCount; i+=2 )
        {
          StaticModel sceneModel = staticSceneModels[i] ;
          RenderedModel renderedModel = null ;
          // Stops this task's loop when the model pile is full, so models past capacity are not
          // rendered.
          if( !renderedModels.ThreadSafePush( ref renderedModel ) )
          {
            break ;
          }
          renderedModel.mModel = sceneModel.mModel ;
          SetPositionData( renderedModel, ref sceneModel.mTransform,
              ref renderedScene.mCameraData, 
              ref lightProjMatrixCascadeOne, ref lightProjMatrixCascadeTwo ) ;
          // Material bindings are copied per model per frame, so the rendered scene does not
          // reference the scene model's binding piles.
          SetMaterialBindings( sceneModel, renderedModel ) ;
          renderedModel.mSkinned = sceneModel.mSkinned ;
          // Points at the posed row for the model's animation, or the identity row when the index
          // is zero.
          renderedModel.mSkinningTransforms = pushedSkinningTransforms[
            sceneModel.mAnimationIndexPlusOne] ;
        }
      }
      //**************************************************
      //**************************************************
      private void PushDynamicModels()
      {
        //**************************************************
        //**************************************************
        RenderedScene renderedScene = mRenderedScene ;
        PreAllocatedPile<RenderedModel> renderedModels = renderedScene.mModels ;
        Matrix[][] pushedSkinningTransforms = mPushedSkinningTransforms ;
        Matrix lightProjMatrixCascadeOne = mLightProjectionCascadeOneMatrix ;
        Matrix lightProjMatrixCascadeTwo = mLightProjectionCascadeTwoMatrix ;
        //**************************************************
        // physics scene models
        //----------------------------------------
        Pile<DynamicModel> dynamicSceneModels = mRenderLists.mDynamicModels ;
        int modelCount = dynamicSceneModels.Count ;
        // Same parity split as the static pass; dynamic models follow all of this task's static
        // models in its pushes.
        for( int i=mArrayStartIndex; i<modelCount; i+=2 )
        {
          DynamicModel sceneModel = dynamicSceneModels[i] ;
          RenderedModel renderedModel = null ;
          if( !renderedModels.ThreadSafePush( ref renderedModel ) )
          {
            break ;
          }
          renderedModel.mModel = sceneModel.mModel ;
          // Uses the current display transform, the same one used to compute the culling sphere.
          SetPositionData( renderedModel, ref sceneModel.mTransformedObject.mDisplayTransform,
              ref renderedScene.mCameraData, 
              ref lightProjMatrixCascadeOne, ref lightProjMatrixCascadeTwo ) ;
          SetMaterialBindings( sceneModel, renderedModel ) ;
          renderedModel.mSkinned = sceneModel.mSkinned ;
          renderedModel.mSkinningTransforms = pushedSkinningTransforms[
            sceneModel.mAnimationIndexPlusOne] ;
        }
      }
      //**************************************************
      //**************************************************
      private static void SetPositionData( RenderedModel _renderedModel, 
          ref Transform _transform, ref CameraRenderData _cameraData, 
          ref Matrix _lightProjectionMatrixCascadeOne,
          ref Matrix _lightProjectionMatrixCascadeTwo
          )
      {
        // The matrix is first built without scale so the inverse transpose, used for normals,
        // carries only rotation and translation.
        _transform.ToMatrixNoScale( ref _renderedModel.mWorldMatrix ) ;
        Matrix inverseWorldMatrix ;
        Matrix.Invert( ref _renderedModel.mWorldMatrix, out inverseWorldMatrix ) ;
        Matrix.Transpose( ref inverseWorldMatrix, 
            out _renderedModel.mWorldInverseTransposeMatrix ) ;
        // Scale is then folded into the upper 3x3 rows; M41 to M43 hold translation and stay
        // untouched, so e.g. a scale of 2 doubles the axis rows but not the position.
        _renderedModel.mWorldMatrix.M11 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M12 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M13 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M21 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M22 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M23 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M31 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M32 *= _transform.mScale ;
        _renderedModel.mWorldMatrix.M33 *= _transform.mScale ;
        // All derived matrices are computed from the scaled world matrix, so the scaling must come
        // before these multiplies.
        Matrix.Multiply( ref _renderedModel.mWorldMatrix,
            ref _cameraData.mViewMatrix, out _renderedModel.mWorldViewMatrix ) ;
        Matrix.Multiply( ref _renderedModel.mWorldViewMatrix, ref 
            _cameraData.mProjectionMatrix, out 
            _renderedModel.mWorldViewProjectionMatrix ) ;
        Matrix.Multiply( ref _renderedModel.mWorldMatrix, ref
            _lightProjectionMatrixCascadeOne, 
            out _renderedModel.mWorldLightProjectionCascadeOneMatrix ) ;
        Matrix.Multiply( ref _renderedModel.mWorldMatrix, ref
            _lightProjectionMatrixCascadeTwo, 
            out _renderedModel.mWorldLightProjectionCascadeTwoMatrix ) ;
      }
      //**************************************************
      //**************************************************
      private static void SetMaterialBindings( SceneModel _sceneModel, RenderedModel _renderedModel)
      {
        // Iterates the full name array length, not just the names supplied, so every slot gets a
        // binding pile copied from the matching scene pile.
        int meshPartCount = _sceneModel.mMeshPartNames.Length ;
        MaterialBindingPile[] sceneMaterials = _sceneModel.mMeshPartsMaterialBindings ;
        PreAllocatedPile<MaterialBindingPile> renderedMaterials = _renderedModel.mMeshPartsMaterialBindings ;
        // Clearing the pile first lets it be refilled from the start for this frame's model.
        renderedMaterials.Clear() ;
        for( int i=0; i<meshPartCount ; ++i )
        {
          MaterialBindingPile renderedModelMeshPartMaterial ;
          renderedMaterials.Push( out renderedModelMeshPartMaterial ) ;
          MaterialBindingPile currentMeshPartMaterials = sceneMaterials[i] ;
          // The pile slot returned by Push may hold last frame's bindings, so it is emptied before
          // the copy.
          renderedModelMeshPartMaterial.Clear() ;
          int numUsedBindings = currentMeshPartMaterials.Count ;
          MaterialBinding[] currentBindingPile = currentMeshPartMaterials.mObjects ;
          for( int j=0; j<numUsedBindings; j++ )
          {
            MaterialBinding sceneModelMeshMaterial = currentBindingPile[j] ;
            MaterialBinding renderMeshMaterial ;
            renderedModelMeshPartMaterial.Push( out renderMeshMaterial ) ;
            renderMeshMaterial.mMaterialName = sceneModelMeshMaterial.mMaterialName ;
            // Copies the first MaxInputs input entries element by element into the rendered
            // binding's own array.
            Array.Copy( sceneModelMeshMaterial.mInputs, renderMeshMaterial.mInputs, 
                MaterialBinding.MaxInputs ) ;
          }
        }
      }
    }
    
    //**************************************************************
    //**************************************************************
    private sealed partial class PushSkinningTransformsTask : ITask
    {
      //**************************************************
      //**************************************************
      //NOTE: we are pushing local buffers
      private readonly Transform[] mMainPoseBuffer ;
      /// <summary>
      /// Three scratch pose buffers per task, sized to the bone maximum, so the two threads never
      /// share pose scratch space.
      /// </summary>
      private readonly Transform[] mSecondaryPoseBuffer ;
      private readonly Transform[] mTempPoseBuffer ;
      private readonly Pile<Animation> mAnimationsWorkPile ;
      /// <summary>
      /// The scene's pose flag array, indexed by container index plus one.
      /// </summary>
      private readonly bool[] mFlaggedForPose ;
      //**************************************************
      //**************************************************
      public RenderedScene mRenderedScene ;
      private readonly int mArrayStartIndex ;
      /// <summary>
      /// The shared skinning table that rendered models and casters read after this task finishes.
      /// </summary>
      private readonly Matrix[][] mPushedSkinningTransforms ;
      //**************************************************
      //**************************************************
      public PushSkinningTransformsTask( Pile<Animation> _animationWorkPile,
          bool[] _flaggedForPose, Matrix[][] _pushedSkinningTransforms, int _arrayStartIndex )
      {
        mPushedSkinningTransforms = _pushedSkinningTransforms ;
        mAnimationsWorkPile = _animationWorkPile ;
        mFlaggedForPose = _flaggedForPose ;
        mArrayStartIndex = _arrayStartIndex ;
        mMainPoseBuffer = new Transform[AnimationData.MaxBonesSupported] ;
        mSecondaryPoseBuffer = new Transform[AnimationData.MaxBonesSupported] ;
        mTempPoseBuffer = new Transform[AnimationData.MaxBonesSupported] ;
      }
      //**************************************************
      //**************************************************
      unsafe public void Execute()
      {
        // Runs three stages in order over this task's share of the work pile, with the flag array
        // pinned throughout.
        fixed( bool* flaggedForPoseArrayPtr = mFlaggedForPose )
        {
          //**************************************************
          // process poses for animations updated this frame
          //**************************************************
          UpdateKeyFrameMaps( flaggedForPoseArrayPtr ) ;
          PoseAnimationBones( flaggedForPoseArrayPtr ) ;
          PushSkinningTransforms( flaggedForPoseArrayPtr ) ;
        }
      }
      //**************************************************
      //**************************************************
      unsafe private static void BlendPoses( Transform* _fromPoseBufferPtr, 
          Transform* _toPoseBufferPtr, int _boneCount, ref float _weight, 
          Transform* _outPoseBufferPtr
          )
      {
        // Per-bone linear blend between two poses; e.g. a weight of 0.25 with scale 1 to 2 gives
        // 1.25, with translation and orientation interpolated by the same weight.
        for( int i=0; i<_boneCount ; ++i )
        {
          Transform* fromPose = _fromPoseBufferPtr+i ;
          Transform* toPose = _toPoseBufferPtr+i ;
          Transform* outPose = _outPoseBufferPtr+i ;
          outPose->mScale = fromPose->mScale + 
            ( toPose->mScale - fromPose->mScale ) * _weight ;
          Vector3.Lerp( ref fromPose->mTranslation, 
              ref toPose->mTranslation, _weight, out outPose->mTranslation ) ;
          Quaternion.Lerp( ref fromPose->mOrientation, 
              ref toPose->mOrientation, _weight, out outPose->mOrientation ) ;
        }
      }
      //**************************************************
      //**************************************************
      unsafe private void UpdateKeyFrameMaps( bool* _flaggedForPoseArrayPtr )
      {
        Animation[] animationWorkArray = mAnimationsWorkPile.mObjects ;
        int workCount = mAnimationsWorkPile.Count ;
        // Same parity split as the other tasks, over the work pile built in UpdateAnimations.
        for( int i=mArrayStartIndex; i<workCount ; i+=2 )
        {
          Animation animation = animationWorkArray[i] ;
          // Index plus one because slot 0 of the flag array belongs to unanimated models;
          // unflagged animations are skipped this frame.
          if( _flaggedForPoseArrayPtr[animation.mContainerIndex+1] )
          {
            KeyframeMapData keyframeMapData = animation.mKeyframeMapData ;
            ClipState mainClipState = animation.mMainClipState ;
            AnimationClip mainClip = mainClipState.mClip ;
            // The left map tracks the current clip time and the right map the look-ahead sample
            // time set in UpdateClipState.
            UpdateBoneKeyframeMap( keyframeMapData.mMainLeftMap, mainClip, 
                ref mainClipState.mDeltaTime ) ;
            UpdateBoneKeyframeMap( keyframeMapData.mMainRightMap, mainClip, 
                ref mainClipState.mDeltaLookAheadTime ) ;
            //**************************************************
            // cheap un-normalized blend on/off switch
            //**************************************************
            if( animation.mBlendTimeLeft > 0 )
            {
              //*************************************************
              // determine bone membership for both maps
              //*************************************************
              ClipState secondaryClipState = animation.mSecondaryClipState ;
              AnimationClip secondaryClip = secondaryClipState.mClip ;
              UpdateBoneKeyframeMap( keyframeMapData.mSecondaryLeftMap, secondaryClip, 
                  ref secondaryClipState.mDeltaTime ) ;
              UpdateBoneKeyframeMap( keyframeMapData.mSecondaryRightMap, secondaryClip, 
                  ref secondaryClipState.mDeltaLookAheadTime ) ;
            }
          }
        }
      }
    }

    //**************************************************************
    //**************************************************************
    private sealed class UpdateAnimationsTask : ITask
    {
      //**************************************************
      //**************************************************
      private readonly Pile<Animation> mAnimationsWorkPile ;
      /// <summary>
      /// Zero or one, for the even or odd entries of the work pile.
      /// </summary>
      private readonly int mArrayStartIndex ;
      //**************************************************
      //**************************************************
      public float mDeltaTime ;
      //**************************************************
      //**************************************************
      public UpdateAnimationsTask( Pile<Animation> _animationWorkPile, int _arrayStartIndex )
      {
        mAnimationsWorkPile = _animationWorkPile ;
        mArrayStartIndex = _arrayStartIndex ;
      }
      //**************************************************
      //**************************************************
      public void Execute()
      {
        float deltaTime = mDeltaTime ;
        //**************************************************
        // determine simulation state for each animation
        // advance simulation clock
        //**************************************************
        Animation[] animationWorkArray = mAnimationsWorkPile.mObjects ;
        int workCount = mAnimationsWorkPile.Count ;
        for( int i=mArrayStartIndex; i<workCount ; i+=2 )
        {
          Animation animation = animationWorkArray[i] ;
          // mPlaying scales the frame time, so a zero value leaves the clip clock unchanged.
          float deltaT = animation.mPlaying * deltaTime ;
          UpdateClipState( ref deltaT, animation.mMainClipState );
          // Blend time counts down by the same scaled delta; e.g. 0.5 seconds left and a delta of
          // 0.016 leaves 0.484.
          animation.mBlendTimeLeft -=  deltaT ;
          if( animation.mBlendTimeLeft > 0 )
          {
            // The secondary clip only advances while the blend is running, so it freezes once
            // blend time reaches zero or below.
            UpdateClipState( ref deltaT, animation.mSecondaryClipState );
          }
        }
      }
      //**************************************************
      //**************************************************
      unsafe private static void UpdateClipState( ref float _deltaTime,
          ClipState _clipState
          )
      {
        // Advances the clip time by the frame delta times the clip's play speed.
        float currentTime = _clipState.mDeltaTime + _deltaTime * _clipState.mPlaySpeed ;
        float duration = _clipState.mClip.mDuration ;
        //*****************************************
        // wrap-around to next loop
        // or clamp to the end for a no-loop state
        //*****************************************
        int looping = _clipState.mLoopEnabled ;
        while( currentTime > duration )
        {
          float wrappedTime = currentTime - duration ;
          // Branch-free pick: looping keeps the wrapped time, otherwise the time is set to the
          // duration; e.g. duration 2 and time 2.5 give 0.5 when looping and 2 when not, and 2
          // ends the loop since it is not greater than 2.
          nint wrappedTimeAddress = looping * (nint)(&wrappedTime) ;
          nint durationAddress = (1-looping) * (nint)(&duration) ;
          currentTime = *((float*)(wrappedTimeAddress+durationAddress)) ;
        }
        //*****************************************
        // must first quantize into 60hz samples
        // we must always  update in the clip's
        // sampling frequency ( 60 hz here )
        // we are updating on the next 60hz sample time
        // from the current time ( always have a new pose )
        //*****************************************
        float sampleCount = (float)Math.Ceiling( currentTime / AnimationData.FrameTimeIncrement ) ;
        float lookAheadTime = sampleCount * AnimationData.FrameTimeIncrement ;
        // Stores the unquantized time for the left keyframe map and the quantized time for the
        // right one.
        _clipState.mDeltaTime = currentTime ;
        _clipState.mDeltaLookAheadTime = lookAheadTime ;
      }
    }
  }
}
