/*
 * Manages a pool of up to 10 camera-facing sprite effects in the main world. AddSpriteEffect takes
 * a free slot and starts a one-shot clip on it. It then creates a dynamic object, which can carry
 * an impulse, and a unit-face dynamic model, and binds a material whose inputs the effect keeps.
 * Update advances each live animation and writes its size, offset and color into those inputs. It
 * frees an effect once a non-looping clip's state passes 0.99. UpdateTransforms turns each live
 * sprite toward the camera with its current scale and roll. The assets requested in RequestAssets
 * must be loaded before effects are added, because adding reads their values.
 */
using System;
using System.Collections.Generic;
using BELRAVEL;
using BELRAVEL.Content;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Microsoft.Xna.Framework;
using BELRAVEL.Dynamics;
using BELRAVEL.Content.Reading;

namespace Game.Gameplay
{
    internal sealed class SpriteEffectManager
    {
        #region Private, SpriteEffect Class

        /// <summary>
        /// A pool entry. Its animation object is reused across uses, and the other references are
        /// null while its slot is free. The container index it inherits is what frees the slot.
        /// </summary>
        internal sealed class SpriteEffect : ContainedObject
        {
            public readonly SpriteAnimation mAnimation;
            public DynamicModel mDynamicModel;
            public DynamicObject mDynamicObject;
            /// <summary>
            /// The caller's roll and scale, kept separately so that the animation's current roll
            /// and scale can be applied again each frame.
            /// </summary>
            public float mBaseRoll;
            public float mBaseScale;
            public Vector4[] mMaterialInputs;

            public SpriteEffect( ushort _containerIndex ) :
                base( _containerIndex )
            {
                mAnimation = new SpriteAnimation();
                mDynamicModel = null;
                mDynamicObject = null;
                mMaterialInputs = null;
            }
        }
        #endregion

        #region Private, Fields

        private readonly ReferenceObject<BELRAVELModel> mUnitFaceModel;
        private readonly ReferenceObject<SpriteAnimationData> mAnimationData;
        private readonly GameplayContext mGameplayContext;
        private readonly Random mRandom;
        private readonly PreAllocatedContainer<SpriteEffect> mEffects;

        #endregion

        #region Construction

        public SpriteEffectManager( GameplayContext _gameplayContext )
        {
            mGameplayContext = _gameplayContext;
            // The pool has a fixed capacity of 10 slots, filled by the CreateEffect factory.
            mEffects = new PreAllocatedContainer<SpriteEffect>( CreateEffect, 10 );
            // Both asset holders start empty and are filled through the batch set up in
            // RequestAssets.
            mUnitFaceModel = new ReferenceObject<BELRAVELModel>( null );
            mAnimationData = new ReferenceObject<SpriteAnimationData>( null );
            mRandom = new Random();
        }

        #endregion

        #region Public, Methods

        public void Reset()
        {
            PreAllocatedContainer<SpriteEffect> container = mEffects;
            SpriteEffect[] effects = container.mObjects;

            // Walks every slot and removes only those in use. Removing a slot frees it in place,
            // so the loop index stays valid.
            for ( int i = 0; i < effects.Length; i++ )
            {
                if ( container.mUsedList[ i ] )
                {
                    RemoveSpriteEffect( effects[ i ] );
                }
            }
        }

        public void RequestAssets( AssetRequestBatch _assetRequestBatch, List<String> _materialLibraryUrls )
        {
            _assetRequestBatch.AddItem<BELRAVELModel>( mUnitFaceModel, @"Game.Content\Models\UnitFace" );
            _assetRequestBatch.AddItem<SpriteAnimationData>( mAnimationData, @"Game.Content\SpriteAnimations\SpriteEffects" );
            _materialLibraryUrls.Add( @"Game.Content\Materials\SpriteEffect.xml" );
        }

        public void AddSpriteEffectRandomRoll( string _clipName, ref Vector3 _translation, ref float _scale )
        {
            // Roll is drawn uniformly from 0 up to, but not including, a full turn.
            float roll = (float)mRandom.NextDouble() * MathHelper.TwoPi;
            Impulse impulse = new Impulse();
            // A zeroed impulse gives the effect no initial push.
            Impulse.Zero( ref impulse );
            AddSpriteEffect( _clipName, ref _translation, ref _scale, ref roll, ref impulse );
        }

        public void AddSpriteEffect( string _clipName, ref Vector3 _translation, ref float _scale, ref float _orientationRoll )
        {
            Impulse impulse = new Impulse();
            Impulse.Zero( ref impulse );
            AddSpriteEffect( _clipName, ref _translation, ref _scale, ref _orientationRoll, ref impulse );
        }

        public void AddSpriteEffect( string _clipName, ref Vector3 _translation, ref float _scale, ref float _orientationRoll,
            ref Impulse _impulse )
        {
            PreAllocatedContainer<SpriteEffect> effects = mEffects;
            World mainWorld = mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = mainWorld.mDynamicsScene;
            GraphicsScene graphicsScene = mainWorld.mGraphicsScene;

            // When any of the three limits is reached, the effect is dropped without any signal to
            // the caller.
            if ( effects.IsFull() || dynamicsScene.AreDynamicObjectsMaxed() || graphicsScene.AreDynamicModelsMaxed() )
            {
                return;
            }

            // Fetch an effect.
            SpriteEffect spriteEffect = effects.GetFreeObject();

            // Prepare animation and start clip.
            SpriteAnimation animation = spriteEffect.mAnimation;
            // The animation object is recycled, so its previous clip is cleared before the data is
            // set and the new clip started.
            animation.ClearClip();
            animation.SetAnimationData( mAnimationData.mValue );
            animation.PlayClip( _clipName, false );

            // Prepare initial transform.
            Transform transform;
            transform.mTranslation = _translation;
            // Uses the same formula as UpdateTransforms, so the first frame already matches. For
            // example, a scale of 0.8 with a clip scale of 1.5 gives 1.2.
            transform.mScale = _scale * animation.mCurrentScale;
            float roll = _orientationRoll + animation.mCurrentRoll;
            Vector3 cameraPosition = Vector3.Zero;
            graphicsScene.mCamera.GetPosition( out cameraPosition );
            GetBillBoardOrientation( ref cameraPosition, ref transform.mTranslation, ref roll, out transform.mOrientation );

            // Create the dynamic object.
            DynamicObject dynamicObject = dynamicsScene.AddDynamicObject( false, 10.0f, ref transform );
            // The impulse is stored on the dynamic object as passed, so its motion comes from the
            // dynamics scene.
            dynamicObject.mImpulse = _impulse;
            
            // Get 3D model.
            BELRAVELModel unitFaceModel = mUnitFaceModel.mValue;

            // Create the dynamic model.
            DynamicModel dynamicModel = graphicsScene.AddDynamicModel( unitFaceModel.mModel, unitFaceModel.mMeshPartNames, unitFaceModel.mSkinned,
                RenderOptions.DiscardMaterialPass, dynamicObject, ref unitFaceModel.mBoundingSphere );

            // The returned input array is kept on the effect so that Update can write the
            // animation values straight into the material.
            dynamicModel.ClearMaterials();
            Vector4[] materialInputs = dynamicModel.BindMaterial( "UnitFace", "SpriteEffect" );

            // Set effect data.
            spriteEffect.mBaseRoll = _orientationRoll;
            spriteEffect.mDynamicObject = dynamicObject;
            spriteEffect.mDynamicModel = dynamicModel;
            spriteEffect.mBaseScale = _scale;
            spriteEffect.mMaterialInputs = materialInputs;
        }

        /// <summary>
        /// Reads the camera position once, then re-faces each live effect from its model's current
        /// translation. That translation may have moved under the dynamics, so only scale and
        /// orientation are written. The fixed block pins the used-flag array while it is read
        /// through a pointer.
        /// </summary>
        public unsafe void UpdateTransforms()
        {
            Vector3 cameraPosition = Vector3.Zero;
            mGameplayContext.GetWorld( "Main" ).mGraphicsScene.mCamera.GetPosition( out cameraPosition );
            
            SpriteEffect[] spriteEffects = mEffects.mObjects;

            fixed ( bool* usedList = mEffects.mUsedList )
            {
                for ( int i = 0; i < spriteEffects.Length; i++ )
                {
                    if ( usedList[ i ] )
                    {
                        SpriteEffect spriteEffect = spriteEffects[ i ];

                        // Set orientation and transform.
                        TransformedObject transformedObject = spriteEffect.mDynamicModel.mTransformedObject;
                        SpriteAnimation animation = spriteEffect.mAnimation;
                        float roll = spriteEffect.mBaseRoll + animation.mCurrentRoll;
                        transformedObject.mInternalTransform.mScale = spriteEffect.mBaseScale * animation.mCurrentScale;
                        GetBillBoardOrientation( ref cameraPosition, ref transformedObject.mInternalTransform.mTranslation, ref roll,
                            out transformedObject.mInternalTransform.mOrientation );
                    }
                }
            }
        }

        public unsafe void Update( ref float _deltaTime )
        {
            SpriteEffect[] spriteEffects = mEffects.mObjects;
            // A single clipState variable is reused for every effect and refilled by GetClipState.
            float clipState = 0.0f;

            fixed ( bool* usedList = mEffects.mUsedList )
            {
                for ( int i = 0; i < spriteEffects.Length; i++ )
                {
                    if ( usedList[ i ] )
                    {
                        SpriteEffect spriteEffect = spriteEffects[ i ];
                        SpriteAnimation animation = spriteEffect.mAnimation;
                        // The clip state is treated as progress through the clip: a non-looping
                        // clip past 0.99 counts as finished and is freed instead of updated.
                        animation.GetClipState( ref clipState );

                        // Is the sprite finished?
                        if ( !animation.IsLoopEnabled() && clipState > 0.99f )
                        {
                            // Remove effect.
                            RemoveSpriteEffect( spriteEffect );
                        }
                        else
                        {
                            // Update sprite's animation state.
                            animation.Update( ref _deltaTime );

                            // Set animation shader inputs.
                            spriteEffect.mMaterialInputs[ 0 ] = animation.mCurrentSizeAndOffset;
                            // Input 0 carries the size and offset and input 1 the color, which is
                            // the layout the SpriteEffect material reads.
                            spriteEffect.mMaterialInputs[ 1 ] = animation.mCurrentColor;
                        }
                    }
                }
            }
        }

        #endregion

        #region Private, Methods

        /// <summary>
        /// Factory the pool calls to create each entry, passing the entry its container index.
        /// </summary>
        private static SpriteEffect CreateEffect( ushort _containerIndex )
        {
            return new SpriteEffect( _containerIndex );
        }

        /// <summary>
        /// Takes the effect out of both scenes, returns its slot to the pool and clears its
        /// references so the free entry holds none. Update and Reset both call this.
        /// </summary>
        private void RemoveSpriteEffect( SpriteEffect _spriteEffect )
        {
            // Stop simulation and rendering.
            World mainWorld = mGameplayContext.GetWorld( "Main" );
            DynamicsScene dynamicsScene = mainWorld.mDynamicsScene;
            GraphicsScene graphicsScene = mainWorld.mGraphicsScene;

            dynamicsScene.Remove( _spriteEffect.mDynamicObject );
            graphicsScene.Remove( _spriteEffect.mDynamicModel );

            // Release the effect back to the container.
            mEffects.FreeObject( _spriteEffect.mContainerIndex );
            _spriteEffect.mDynamicObject = null;
            _spriteEffect.mDynamicModel = null;
            _spriteEffect.mMaterialInputs = null;
        }

        /// <summary>
        /// Computes yaw from the horizontal offset to the camera and pitch from the vertical rise
        /// over horizontal distance, then applies the given roll. For example, a camera at (0,0,10)
        /// looking at the origin gives yaw 0. A camera at (0,10,10) gives a pitch of π/4, which is
        /// applied as -π/4.
        /// </summary>
        private static void GetBillBoardOrientation( ref Vector3 _cameraPosition, ref Vector3 _position, ref float _roll,
            out Quaternion _orientation )
        {
            // Find the horizontal orientation based on [x, ?, z].
            double deltaX = _cameraPosition.X - _position.X;
            double deltaY = _cameraPosition.Y - _position.Y;
            double deltaZ = _cameraPosition.Z - _position.Z;
            double hDistance = Math.Sqrt( deltaX * deltaX + deltaZ * deltaZ );
            // When deltaZ is zero and deltaX is not, the ratio is infinite and Atan returns ±π/2,
            // which is a side-on yaw.
            float yaw = (float)Math.Atan( deltaX / deltaZ );

            // Find the vertical orientation based on [x, y, z].
            float pitch = (float)Math.Atan2( deltaY, hDistance );

            // The arctangent of the ratio covers only the half facing +Z; half a turn more gives
            // the other half, where the camera is behind on Z.
            if ( deltaZ < 0.0 )
            {
                yaw += MathHelper.Pi;
            }

            // Pitch is negated here so that the face tilts toward a camera that sits above it.
            Quaternion.CreateFromYawPitchRoll( yaw, -pitch, _roll, out _orientation );
        }

        #endregion
    }
}
