/*
 * Builds a 2D physics scene and a graphics scene from the given parameters, then fills both from a
 * world definition through batched asset loads. Requests are collected into one open batch between
 * StartAssetRequestBatch and EndAssetRequestBatch, and each request pairs an empty
 * ReferenceObject, passed to the batch with the asset URL, with a subscriber whose LoadComplete
 * later reads that reference and creates the scene objects. Ended batches that have subscribers go
 * to the AssetManager and stay in mLoadingBatches until PollLoading sees them finish. Created
 * objects are stored in dictionaries keyed by definition identifier. Rendering is switched off
 * while a material library batch is pending and back on when its materials arrive.
 */
using System.Collections.Generic;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Components;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Framework.Worlds
{
    // Instance of a world. Owns all graphics & simulation instances.
    public sealed class World
    {
        // Various scenes.
        public readonly GraphicsScene mGraphicsScene;
        /// <summary>
        /// Works in 2D: its bounds come from the X and Y of the 3D space-partition box.
        /// </summary>
        public readonly DynamicsScene mDynamicsScene;

        // Reference to asset session.
        public readonly AssetSession mAssetSession;

        // List of currently running loading tasks.
        private readonly LinkedList<LoadingAssetBatch> mLoadingBatches;

        // The batch currently building, queued up.
        private LoadingAssetBatch mPendingAssetBatch;

        // Collections of created objects.
        public readonly Dictionary<string, AnimationData> mWorldAnimationData;
        /// <summary>
        /// Keyed by definition identifier; filled by the loading subscribers, so an entry exists
        /// only once its model's load has completed.
        /// </summary>
        public readonly Dictionary<string, WorldStaticModel> mWorldStaticModels;
        public readonly Dictionary<string, WorldDynamicModel> mWorldDynamicModels;
        public readonly Dictionary<string, SceneDirectionalLight> mWorldDirectionalLights;

        // Constructor.
        public World(
            GraphicsDevice _graphicsDevice,
            ThreadWorker _threadCoworker,
            AssetSession _assetSession,
            ref GraphicsSceneParams _sceneParams,
            ref DynamicsSceneParams _dynamicsSceneParams,
            ref SpacePartitionParams _spacePartitionParams)
        {
            mAssetSession = _assetSession;

            // Create collections.
            mWorldAnimationData = new Dictionary<string, AnimationData>();
            mWorldStaticModels = new Dictionary<string, WorldStaticModel>();
            mWorldDynamicModels = new Dictionary<string, WorldDynamicModel>();
            mWorldDirectionalLights = new Dictionary<string, SceneDirectionalLight>();

            // Cast to 2D bounding box.
            BoundingBox xna3DBoundingBox = _spacePartitionParams.mBoundingBox;
            // Z is dropped, e.g. a 3D box from (-10,-5,-3) to (10,5,3) becomes a 2D box from
            // (-10,-5) to (10,5).
            BoundingBox2D physicsBoundingBox2D;
            physicsBoundingBox2D.mMinPoint = new Vector2(xna3DBoundingBox.Min.X, xna3DBoundingBox.Min.Y);
            physicsBoundingBox2D.mMaxPoint = new Vector2(xna3DBoundingBox.Max.X, xna3DBoundingBox.Max.Y);

            // Physics scene.
            mDynamicsScene = new DynamicsScene(ref _dynamicsSceneParams, ref physicsBoundingBox2D, _threadCoworker);

            // Graphics scene.
            mGraphicsScene = new GraphicsScene(
                _graphicsDevice,
                ref _sceneParams,
                ref _spacePartitionParams,
                _threadCoworker);

            // Initialize loading data.
            mLoadingBatches = new LinkedList<LoadingAssetBatch>();
            // Null means no batch is open; every AddAssetRequest overload needs
            // StartAssetRequestBatch to have been called first.
            mPendingAssetBatch = null;
        }

        // Add load request.
        public void AddAssetRequest(AnimationDataDefinition _definition, AnimationDataCreatedCallback _callback)
        {
            // The reference starts empty and goes to the request batch with the URL;
            // LoadingAnimationData reads its mValue in LoadComplete.
            ReferenceObject<AnimationData> dataReference = new ReferenceObject<AnimationData>(null);
            string assetUrl = _definition.mAssetUrl;
            // Called with no open batch, this dereferences null and throws NullReferenceException.
            mPendingAssetBatch.mAssetRequestBatch.AddItem(dataReference, assetUrl);

            mPendingAssetBatch.mLoadCompleteSubscribers.Add(
                new LoadingAnimationData(this, dataReference, _definition, _callback));
        }

        // Add load request.
        public void AddAssetRequest(StaticModelDefinition _definition, StaticModelCreatedCallback _callback)
        {
            // Same pattern as the animation overload, with a model reference and a
            // LoadingStaticModel subscriber.
            ReferenceObject<BELRAVELModel> dataReference = new ReferenceObject<BELRAVELModel>(null);
            string assetUrl = _definition.mAssetUrl;
            mPendingAssetBatch.mAssetRequestBatch.AddItem(dataReference, assetUrl);

            mPendingAssetBatch.mLoadCompleteSubscribers.Add(
                new LoadingStaticModel(this, dataReference, _definition, _callback));
        }

        // Add load request.
        public void AddAssetRequest(DynamicModelDefinition _definition, DynamicModelCreatedCallback _callback)
        {
            // Same pattern again, ending in a LoadingDynamicModel subscriber.
            ReferenceObject<BELRAVELModel> dataReference = new ReferenceObject<BELRAVELModel>(null);
            string assetUrl = _definition.mAssetUrl;
            mPendingAssetBatch.mAssetRequestBatch.AddItem(dataReference, assetUrl);

            mPendingAssetBatch.mLoadCompleteSubscribers.Add(
                new LoadingDynamicModel(this, dataReference, _definition, _callback));
        }

        // Add load request.
        public void AddAssetRequest(List<string> _materialLibraryUrls)
        {
            List<BELRAVEL.Graphics.Materials.MaterialLibraryDefinition> materialLibraryDefinitions =
                new List<BELRAVEL.Graphics.Materials.MaterialLibraryDefinition>();

            // Each URL goes through the static cache, so a library parsed earlier is reused and an
            // unseen one is opened and parsed right here, before any batch is submitted.
            for (int iMaterialLibrary = 0; iMaterialLibrary < _materialLibraryUrls.Count; ++iMaterialLibrary)
            {
                BELRAVEL.Graphics.Materials.MaterialLibraryDefinition materialLibraryDefinition =
                    WorldMaterialLibraryCache.GetMaterialLibrary(_materialLibraryUrls[iMaterialLibrary]);

                materialLibraryDefinitions.Add(materialLibraryDefinition);
            }

            // An empty URL list adds no subscriber, so EndAssetRequestBatch drops the batch and
            // rendering stays enabled.
            if (materialLibraryDefinitions.Count > 0)
            {
                // The library batch adds its requests to the shared request batch and calls
                // MaterialLibraryBatchLoaded with the resulting materials.
                BELRAVEL.Graphics.Materials.LoadingMaterialLibraryBatch loadingMaterialLibraryBatch =
                    new BELRAVEL.Graphics.Materials.LoadingMaterialLibraryBatch(
                    materialLibraryDefinitions,
                    mPendingAssetBatch.mAssetRequestBatch,
                    MaterialLibraryBatchLoaded);

                mPendingAssetBatch.mLoadCompleteSubscribers.Add(loadingMaterialLibraryBatch);
                // Rendering stays off until MaterialLibraryBatchLoaded installs the materials and
                // turns it back on.
                mGraphicsScene.mRenderEnabled = false;
            }
        }

        // Add directional light.
        public void AddDirectionalLight(DirectionalLightDefinition _definition)
        {
            // Lights bypass the batches: they go straight into the graphics scene and exist as
            // soon as this returns; the definition's mPosition is passed as the first argument.
            SceneDirectionalLight sceneDirectionalLight = mGraphicsScene.AddDirectionalLight(
                ref _definition.mPosition,
                ref _definition.mAmbientColor,
                ref _definition.mColor);

            // A second light with the same identifier makes Dictionary.Add throw
            // ArgumentException, after the light was already added to the scene.
            mWorldDirectionalLights.Add(_definition.mIdentifier, sceneDirectionalLight);
        }

        // Check if world has pending asset load tasks.
        public bool IsLoading()
        {
            // Counts only ended, submitted batches; an open pending batch or one dropped for
            // having no subscribers does not make this true.
            return mLoadingBatches.Count > 0;
        }

        // Start a request batch.
        public void StartAssetRequestBatch()
        {
            // Only one batch may be open at a time; starting a second before ending the first
            // throws.
            if (mPendingAssetBatch != null)
            {
                throw new System.InvalidOperationException("Pending batch already prepared");
            }

            mPendingAssetBatch = new LoadingAssetBatch(mAssetSession);
        }

        // End a request batch when all requests have been added.
        public void EndAssetRequestBatch()
        {
            if (mPendingAssetBatch == null)
            {
                throw new System.InvalidOperationException("No pending tasks to flush!");
            }

            // A batch with no subscribers never reaches the AssetManager, e.g. the static model
            // batch of a definition that lists no static models.
            if (mPendingAssetBatch.mLoadCompleteSubscribers.Count > 0)
            {
                // Submits the requests to the global AssetManager and tracks the batch so
                // PollLoading can finish it.
                Singleton<AssetManager>.GetInstance().AddRequestBatch(mPendingAssetBatch.mAssetRequestBatch);
                mLoadingBatches.AddLast(mPendingAssetBatch);
            }

            // Cleared in both cases so the next StartAssetRequestBatch succeeds.
            mPendingAssetBatch = null;
        }

        // Poll for loading tasks to finish.
        public void PollLoading()
        {
            // Walks the list by node so finished batches can be removed during the walk; the next
            // node is taken before removal because a removed node no longer links onward.
            LinkedListNode<LoadingAssetBatch> loadingEntry = mLoadingBatches.First;
            while (loadingEntry != null)
            {
                LoadingAssetBatch loadingTask = loadingEntry.Value;
                LinkedListNode<LoadingAssetBatch> nextEntry = loadingEntry.Next;
                // A batch that reports done is removed at once, even if an earlier batch is still
                // loading; unfinished batches are polled again on the next call.
                if (loadingTask.PollLoadingTask())
                {
                    mLoadingBatches.Remove(loadingEntry);
                }
                loadingEntry = nextEntry;
            }
        }

        // Create asset requests from world definition.
        public static void CreateAssetRequestsFromDefinition(World _world, WorldDefinition _definition, List<string> _extraMaterialLibraryUrls = null)
        {
            // Passes null for all three callbacks, so completed objects are stored without any
            // notification.
            CreateAssetRequestsFromDefinition(_world, _definition, _extraMaterialLibraryUrls, null, null, null);
        }

        // Create asset requests from world definition.
        public static void CreateAssetRequestsFromDefinition(
            World _world,
            WorldDefinition _definition,
            List<string> _extraMaterialLibraryUrls,
            AnimationDataCreatedCallback _animationDataCallback,
            StaticModelCreatedCallback _staticModelCallback,
            DynamicModelCreatedCallback _dynamicModelCallback)
        {
            // Empties both scenes and all four dictionaries before queuing new requests; batches
            // already in mLoadingBatches are left in place.
            _world.mDynamicsScene.ClearAll();
            _world.mGraphicsScene.ClearAll();

            _world.mWorldAnimationData.Clear();
            _world.mWorldStaticModels.Clear();
            _world.mWorldDynamicModels.Clear();
            _world.mWorldDirectionalLights.Clear();

            // First materials - these are high priority.
            List<string> materialLibraryUrls = new List<string>();
            // The definition holds the libraries as one semicolon-separated string, e.g. "a;b"
            // gives the two URLs "a" and "b".
            if (!string.IsNullOrEmpty(_definition.mMaterialLibraryUrls))
            {
                materialLibraryUrls.AddRange(_definition.mMaterialLibraryUrls.Split(';'));
            }
            if (_extraMaterialLibraryUrls != null)
            {
                // Extra URLs come after the definition's own and duplicates are kept, each
                // resolving to the same cached library.
                materialLibraryUrls.AddRange(_extraMaterialLibraryUrls);
            }

            // Materials get a batch of their own, ended before the next one is started because
            // only one batch may be open.
            _world.StartAssetRequestBatch();
            _world.AddAssetRequest(materialLibraryUrls);
            _world.EndAssetRequestBatch();

            // Animations.
            _world.StartAssetRequestBatch();

            // Animations go in an earlier batch than the models; a model's LoadComplete looks up
            // its animation data by identifier and throws KeyNotFoundException unless that data
            // has already been stored.
            List<AnimationDataDefinition> animationDataDefinitions = _definition.mAnimationData;
            for (int iDefinition = 0; iDefinition < animationDataDefinitions.Count; ++iDefinition)
            {
                _world.AddAssetRequest(
                    animationDataDefinitions[iDefinition],
                    _animationDataCallback);
            }

            _world.EndAssetRequestBatch();
            _world.StartAssetRequestBatch();

            // Static models.
            List<StaticModelDefinition> staticModelDefinitions = _definition.mStaticModels;
            for (int iDefinition = 0; iDefinition < staticModelDefinitions.Count; ++iDefinition)
            {
                _world.AddAssetRequest(
                    staticModelDefinitions[iDefinition],
                    _staticModelCallback);
            }

            _world.EndAssetRequestBatch();
            _world.StartAssetRequestBatch();

            // Dynamic models.
            List<DynamicModelDefinition> dynamicModelDefinitions = _definition.mDynamicModels;
            for (int iDefinition = 0; iDefinition < dynamicModelDefinitions.Count; ++iDefinition)
            {
                _world.AddAssetRequest(
                    dynamicModelDefinitions[iDefinition],
                    _dynamicModelCallback);
            }

            _world.EndAssetRequestBatch();

            // Lights are added last and synchronously, so they are in the scene before any model
            // batch has finished.
            List<DirectionalLightDefinition> directionalLightDefinitions = _definition.mDirectionalLights;
            for (int iDefinition = 0; iDefinition < directionalLightDefinitions.Count; ++iDefinition)
            {
                _world.AddDirectionalLight(directionalLightDefinitions[iDefinition]);
            }
        }

        // Parse a tag into a name and arguments. Returns tag name.
        public static string ParseTag(string _tag, Dictionary<string, string> _arguments)
        {
            // For "Spawn(type=enemy, count=3)" this returns "Spawn" and adds type→enemy and
            // count→3 to the caller's dictionary.
            char[] splitSymbol = new char[] { ',' };
            // With no '(' the index is -1 and the first Substring throws
            // ArgumentOutOfRangeException; with no ')' after it the second Substring gets a
            // negative length and throws.
            int leftBracketIndex = _tag.IndexOf('(');
            int rightBracketIndex = _tag.IndexOf(')', leftBracketIndex + 1);

            string tagName = _tag.Substring(0, leftBracketIndex);
            string argumentString = _tag.Substring(leftBracketIndex + 1, rightBracketIndex - leftBracketIndex - 1);

            // RemoveEmptyEntries skips empty pieces, so "a=1,,b=2" gives two arguments and
            // "Name()" gives none.
            string[] arguments = argumentString.Split(splitSymbol, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arguments.Length; ++i)
            {
                // Only spaces are trimmed; tabs or other whitespace around a piece stay in the key
                // or value.
                string itemTrimmed = arguments[i].Trim(' ');
                // A piece with no '=' gives a one-element array and keyValuePair[1] throws
                // IndexOutOfRangeException; for "a=b=c" only "b" is kept as the value.
                string[] keyValuePair = itemTrimmed.Split('=');

                // Add throws ArgumentException on a repeated key, including a key the caller's
                // dictionary already held.
                _arguments.Add(keyValuePair[0], keyValuePair[1]);
            }

            return tagName;
        }

        /// <summary>
        /// For each mesh part and each of its material bindings, binds the named material on the
        /// scene model and copies the definition's inputs, in order from index 0, into the input
        /// array BindMaterial returns.
        /// </summary>
        internal static void BindMaterials(List<MeshPartBindingsDefinition> _meshPartBindings, SceneModel _sceneModel)
        {
            for (int iBinding = 0; iBinding < _meshPartBindings.Count; ++iBinding)
            {
                MeshPartBindingsDefinition currentBinding = _meshPartBindings[iBinding];
                string meshPartName = currentBinding.mMeshPartName;

                List<MaterialBindingDefinition> materialBindings = currentBinding.mMaterialBindings;
                for (int iMaterialBinding = 0; iMaterialBinding < materialBindings.Count; ++iMaterialBinding)
                {
                    MaterialBindingDefinition materialBinding = materialBindings[iMaterialBinding];
                    Vector4[] materialInputs = _sceneModel.BindMaterial(meshPartName, materialBinding.mMaterialName);

                    for (int iInput = 0; iInput < materialBinding.mInputs.Count; ++iInput)
                    {
                        // More inputs than the returned array holds throws
                        // IndexOutOfRangeException; slots past the definition's count keep
                        // whatever BindMaterial put there.
                        materialInputs[iInput] = materialBinding.mInputs[iInput];
                    }
                }
            }
        }

        // Functions to create the world.
        void MaterialLibraryBatchLoaded(Dictionary<string, BELRAVEL.Graphics.Materials.Material> _materials)
        {
            // Passed as the completion callback of the material library batch.
            mGraphicsScene.SetMaterials(_materials);
            mGraphicsScene.mRenderEnabled = true; // Now can render.
        }

        // Structure for loading a dynamic model.
        sealed class LoadingDynamicModel : ILoadCompleteSubscriber
        {
            // Constructors.
            public LoadingDynamicModel(World _world, ReferenceObject<BELRAVELModel> _dataReference, DynamicModelDefinition _definition, DynamicModelCreatedCallback _callback)
            {
                mWorld = _world;
                mDataReference = _dataReference;
                mDefinition = _definition;
                mCallback = _callback;
            }

            // Load complete.
            void ILoadCompleteSubscriber.LoadComplete()
            {
                // Create model.
                BELRAVELModel asset = mDataReference.mValue;

                WorldDynamicModel worldDynamicModel = new WorldDynamicModel();

                DynamicsScene dynamicsScene = mWorld.mDynamicsScene;

                DynamicModelDefinition modelDefinition = mDefinition;
                // The dynamic object is made first because the collidable attachment and the
                // graphics model both take it.
                worldDynamicModel.mDynamicObject = dynamicsScene.AddDynamicObject(modelDefinition.mApplyGravity, modelDefinition.mMass, ref modelDefinition.mTransform);

                // Attach collision if required.
                if (modelDefinition.mCollisionType != 0)
                {
                    Vector2[] collisionPolygon = asset.mCollisionPolygon;
                    // A collidable type with no polygon in the asset aborts this model's creation
                    // with the identifier in the message.
                    if (collisionPolygon.Length == 0)
                    {
                        string errorMessage = "<Error> \"" + modelDefinition.mIdentifier + "\" cannot be added as collidable, no collision data found";
                        throw new System.InvalidOperationException(errorMessage);
                    }

                    // The collidable is placed at the definition's transform and then attached to
                    // the dynamic object created above.
                    worldDynamicModel.mCollidable = dynamicsScene.AddCollidable(
                        modelDefinition.mCollisionType,
                        modelDefinition.mCollidesWithTypes,
                        modelDefinition.mCollisionResponseType,
                        collisionPolygon,
                        ref modelDefinition.mTransform);

                    worldDynamicModel.mCollidableAttachment = dynamicsScene.AttachCollidable(worldDynamicModel.mCollidable, worldDynamicModel.mDynamicObject);
                }

                // Graphics.
                DynamicModel dynamicModel =
                    mWorld.mGraphicsScene.AddDynamicModel(
                    asset.mModel,
                    asset.mMeshPartNames,
                    asset.mSkinned,
                    (RenderOptions)modelDefinition.mRenderOptions,
                    worldDynamicModel.mDynamicObject,
                    ref asset.mBoundingSphere);

                // Materials are bound before any animation is set and before the model is stored.
                BindMaterials(modelDefinition.mMeshPartMaterialBindings, dynamicModel);
                worldDynamicModel.mDynamicModel = dynamicModel;
                if (!string.IsNullOrEmpty(modelDefinition.mAnimationDataIdentifier))
                {
                    // Throws KeyNotFoundException if no animation data with this identifier has
                    // been stored yet.
                    AnimationData animationData = mWorld.mWorldAnimationData[modelDefinition.mAnimationDataIdentifier];
                    // Each model gets its own Animation instance, while models naming the same
                    // identifier share one AnimationData.
                    Animation animation = mWorld.mGraphicsScene.AddAnimation();
                    animation.SetAnimationData(animationData);
                    worldDynamicModel.mDynamicModel.SetAnimation(animation);
                    worldDynamicModel.mAnimation = animation;
                }

                // Store dynamic model.
                mWorld.mWorldDynamicModels.Add(modelDefinition.mIdentifier, worldDynamicModel);

                // The callback gets the definition, not the created object; the object can be
                // found in mWorldDynamicModels under the definition's identifier.
                if (mCallback != null)
                {
                    mCallback(modelDefinition);
                }
            }

            // The definition.
            readonly DynamicModelDefinition mDefinition;

            // Reference data.
            readonly ReferenceObject<BELRAVELModel> mDataReference;

            // Owning world.
            private readonly World mWorld;

            // Callback.
            readonly DynamicModelCreatedCallback mCallback;
        }

        // Structure for loading animation data.
        sealed class LoadingAnimationData : ILoadCompleteSubscriber
        {
            // Constructors.
            public LoadingAnimationData(World _world, ReferenceObject<AnimationData> _dataReference, AnimationDataDefinition _definition, AnimationDataCreatedCallback _callback)
            {
                mWorld = _world;
                mDataReference = _dataReference;
                mDefinition = _definition;
                mCallback = _callback;
            }

            // Load complete.
            void ILoadCompleteSubscriber.LoadComplete()
            {
                // Store animation data.
                AnimationData asset = mDataReference.mValue;

                // The identifier is the key model definitions use in mAnimationDataIdentifier; a
                // repeated identifier throws ArgumentException.
                mWorld.mWorldAnimationData.Add(mDefinition.mIdentifier, asset);

                if (mCallback != null)
                {
                    mCallback(mDefinition);
                }
            }

            // The definition.
            readonly AnimationDataDefinition mDefinition;

            // Reference data.
            readonly ReferenceObject<AnimationData> mDataReference;

            // Owning world.
            private readonly World mWorld;

            // Callback.
            readonly AnimationDataCreatedCallback mCallback;
        }

        // Structure for loading a static model.
        sealed class LoadingStaticModel : ILoadCompleteSubscriber
        {
            // Constructors.
            public LoadingStaticModel(World _world, ReferenceObject<BELRAVELModel> _dataReference, StaticModelDefinition _definition, StaticModelCreatedCallback _callback)
            {
                mWorld = _world;
                mDataReference = _dataReference;
                mDefinition = _definition;
                mCallback = _callback;
            }

            // Load complete.
            void ILoadCompleteSubscriber.LoadComplete()
            {
                // Create model.
                BELRAVELModel asset = mDataReference.mValue;

                WorldStaticModel worldStaticModel = new WorldStaticModel();

                StaticModelDefinition modelDefinition = mDefinition;

                // Attach collision if required.
                if (modelDefinition.mCollisionType != 0)
                {
                    Vector2[] collisionPolygon = asset.mCollisionPolygon;
                    if (collisionPolygon.Length == 0)
                    {
                        string errorMessage = "<Error> \"" + modelDefinition.mIdentifier + "\" cannot be added as collidable, no collision data found";
                        throw new System.InvalidOperationException(errorMessage);
                    }

                    // Static collidables always use CollisionResponseType.Block, since static
                    // definitions carry no response type, and they are not attached to any dynamic
                    // object.
                    worldStaticModel.mCollidable = mWorld.mDynamicsScene.AddCollidable(
                        modelDefinition.mCollisionType,
                        modelDefinition.mCollidesWithTypes,
                        CollisionResponseType.Block,
                        collisionPolygon,
                        ref modelDefinition.mTransform);
                }

                // Graphics.
                StaticModel staticModel = mWorld.mGraphicsScene.AddStaticModel(
                    asset.mModel,
                    asset.mMeshPartNames,
                    asset.mSkinned,
                    (RenderOptions)modelDefinition.mRenderOptions,
                    ref asset.mBoundingSphere,
                    ref modelDefinition.mTransform);

                // Unlike a dynamic model, the static model takes the definition's transform
                // directly and has no physics object behind it.
                BindMaterials(modelDefinition.mMeshPartMaterialBindings, staticModel);
                worldStaticModel.mStaticModel = staticModel;
                if (!string.IsNullOrEmpty(modelDefinition.mAnimationDataIdentifier))
                {
                    // Same lookup as for dynamic models: it throws KeyNotFoundException if the
                    // animation data has not been stored.
                    AnimationData animationData = mWorld.mWorldAnimationData[modelDefinition.mAnimationDataIdentifier];
                    Animation animation = mWorld.mGraphicsScene.AddAnimation();
                    animation.SetAnimationData(animationData);
                    worldStaticModel.mStaticModel.SetAnimation(animation);
                    worldStaticModel.mAnimation = animation;
                }

                // Store static model.
                mWorld.mWorldStaticModels.Add(modelDefinition.mIdentifier, worldStaticModel);

                if (mCallback != null)
                {
                    mCallback(modelDefinition);
                }
            }

            // The definition.
            readonly StaticModelDefinition mDefinition;

            // Reference data.
            readonly ReferenceObject<BELRAVELModel> mDataReference;

            // Owning world.
            private readonly World mWorld;

            // Callback.
            readonly StaticModelCreatedCallback mCallback;
        }
    }
}
