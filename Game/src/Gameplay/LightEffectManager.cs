/*
 * Spawns short-lived sphere models in the "Main" world's graphics scene and fades the first input
 * of their "Sphere"/"PointLight" material between two vectors over a set time. Effects live in a
 * pool of 30 slots: AddLightEffect takes a free slot and drops the request when none is left.
 * Update counts each used slot's time down, lerps the input while time remains, and removes the
 * model and frees the slot once it runs out. RequestAssets has to have filled the sphere model
 * before AddLightEffect runs, since that method reads mSphereModel.mValue directly. Reset removes
 * every live effect at once.
 */
using Microsoft.Xna.Framework;

using BELRAVEL;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;


namespace Game.Gameplay
{
    sealed class LightEffectManager
    {
        /// <summary>
        /// One pooled slot: the scene model it owns, its fade timing and the two input endpoints;
        /// the base mContainerIndex is what frees the slot again.
        /// </summary>
        sealed class LightEffect : ContainedObject
        {
            public StaticModel mStaticModel;
            public float mTotalFadeTime;
            /// <summary>
            /// Counts down from mTotalFadeTime in Update; the ratio of the two gives the fade
            /// progress.
            /// </summary>
            public float mFadeTimeLeft;
            public Vector4 mFromInput;
            public Vector4 mToInput;


            public LightEffect( ushort _containerIndex )
                : base( _containerIndex )
            {
            }
        }


        private readonly GameplayContext mGameplayContext;
        private readonly ReferenceObject<BELRAVEL.Content.BELRAVELModel> mSphereModel;
        private readonly PreAllocatedContainer<LightEffect> mLightEffects;


        public LightEffectManager( GameplayContext _gameplayContext )
        {
            this.mGameplayContext = _gameplayContext;

            // Capacity is fixed at 30; once every slot is used, AddLightEffect returns without
            // doing anything.
            this.mLightEffects = new PreAllocatedContainer<LightEffect>( new CreateContainedObjectCallback<LightEffect>( CreateLightEffect ), 30 );
            // Holds null until the asset batch from RequestAssets fills it.
            this.mSphereModel = new ReferenceObject<BELRAVEL.Content.BELRAVELModel>( null );
        }


        public void RequestAssets( BELRAVEL.Content.Reading.AssetRequestBatch _assetRequestBatch )
        {
            _assetRequestBatch.AddItem( this.mSphereModel, "Game.Content\\Models\\Sphere" );
        }


        public void Reset()
        {
            PreAllocatedContainer<LightEffect> lightEffects = this.mLightEffects;
            // The whole array is walked and each used flag tested, because idle slots stay in the
            // array.
            LightEffect[] objects = lightEffects.mObjects;

            for( int lightEffectIndex=0; lightEffectIndex<objects.Length; ++lightEffectIndex )
                {
                if( lightEffects.mUsedList[ lightEffectIndex ] != false )
                    {
                    RemoveLightEffect( objects[ lightEffectIndex ] );
                    }
                }
        }


        public void AddLightEffect( ref Transform _transform, float _totalFadeTime, ref Vector4 _fromInput, ref Vector4 _toInput )
        {
            // The check comes before the scene model is added, so a full pool creates nothing in
            // the scene.
            if( this.mLightEffects.IsFull() != false )
                return;


            World world = this.mGameplayContext.GetWorld( "Main" );
            BELRAVEL.Content.BELRAVELModel sphereModel = this.mSphereModel.mValue;

            StaticModel staticModel = world.mGraphicsScene.AddStaticModel( sphereModel.mModel, sphereModel.mMeshPartNames, sphereModel.mSkinned, RenderOptions.DependsOnBoundingVolume, ref sphereModel.mBoundingSphere, ref _transform );
            // The model's own materials are dropped and only the "Sphere"/"PointLight" binding is
            // added; Update reads that binding back by the same two names.
            staticModel.ClearMaterials();
            staticModel.BindMaterial( "Sphere", "PointLight" );


            LightEffect lightEffect = this.mLightEffects.GetFreeObject();
            lightEffect.mFromInput = _fromInput;
            lightEffect.mToInput = _toInput;
            lightEffect.mTotalFadeTime = _totalFadeTime;
            // Starting at the full time makes the first lerp amount close to 0, so the effect
            // begins near the from-input.
            lightEffect.mFadeTimeLeft = _totalFadeTime;
            lightEffect.mStaticModel = staticModel;
        }


        public void Update( ref float _deltaTime )
        {
            LightEffect[] lightEffects = this.mLightEffects.mObjects;
            unsafe
                {
                // Pins the used-flag array so the loop can read it through a pointer; this needs
                // unsafe code enabled.
                fixed( bool* used = this.mLightEffects.mUsedList )
                    {
                    for( int lightEffectIndex=0; lightEffectIndex<lightEffects.Length; ++lightEffectIndex )
                        {
                        if( used[ lightEffectIndex ] == false )
                            continue;


                        LightEffect lightEffect = lightEffects[ lightEffectIndex ];
                        lightEffect.mFadeTimeLeft -= _deltaTime;

                        // Strictly below zero, so at exactly 0 the effect lives one more update
                        // with the full to-input. Example: total 500, delta 200 gives 300 left and
                        // lerp 0.4, then 100 left and 0.8, then -100 and removal.
                        if( lightEffect.mFadeTimeLeft < 0 )
                            {
                            RemoveLightEffect( lightEffect );
                            continue;
                            }


                        Vector4[] inputs = lightEffect.mStaticModel.GetMaterialBindingInputs( "Sphere", "PointLight" );
                        // A total fade time of 0 leaves no time once any positive delta is
                        // subtracted, so such an effect is removed above before this division
                        // runs.
                        float lerpAmount = 1.0f - lightEffect.mFadeTimeLeft / lightEffect.mTotalFadeTime;
                        // Only element 0 of the binding inputs is driven; any other inputs keep
                        // their values.
                        Vector4.Lerp( ref lightEffect.mFromInput, ref lightEffect.mToInput, lerpAmount, out inputs[ 0 ] );
                        }
                    }
                }
        }


        private void RemoveLightEffect( LightEffect _lightEffect )
        {
            World world = this.mGameplayContext.GetWorld( "Main" );
            GraphicsScene graphicsScene = world.mGraphicsScene;

            graphicsScene.Remove( _lightEffect.mStaticModel );
            this.mLightEffects.FreeObject( _lightEffect.mContainerIndex );
            // Clearing the reference leaves the idle slot holding nothing from the removed model.
            _lightEffect.mStaticModel = null;
        }


        private static LightEffect CreateLightEffect( ushort _containerIndex )
        {
            return new LightEffect( _containerIndex );
        }
    }
}
