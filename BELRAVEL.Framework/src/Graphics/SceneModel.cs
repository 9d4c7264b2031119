/*
 * Base for models placed in a scene. Each model has two parallel fixed arrays of length
 * MaxMeshPartsSupported: mesh part names, and one material binding pile per part. Every public
 * binding method first finds a part by name, then pushes, reads or clears bindings in that part's
 * pile. The animation is stored as an index offset by one, so zero can mean that none is set.
 */
using BELRAVEL.Common;
using BELRAVEL.Content;
using BELRAVEL.Graphics;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace BELRAVEL.Framework.Graphics
{
	public abstract class SceneModel : ContainedObject
	{
		public RenderOptions mRenderOptions;

		internal bool mSkinned;
		internal BoundingSphere mBoundingSphere;
		internal BoundingSphere mTransformedBoundingSphere;
		internal Model mModel;
		public readonly string[] mMeshPartNames;
		internal readonly MaterialBindingPile[] mMeshPartsMaterialBindings;
		/// <summary>
		/// Zero means no animation; otherwise it is the animation's container index plus one, e.g.
		/// index 4 is stored as 5.
		/// </summary>
		internal ushort mAnimationIndexPlusOne;

		protected SceneModel( UInt16 _containerIndex )
			: base( _containerIndex )
		{
			mMeshPartNames = new string[BELRAVELModel.MaxMeshPartsSupported];
			mMeshPartsMaterialBindings = new MaterialBindingPile[BELRAVELModel.MaxMeshPartsSupported];

			// Every part slot gets its own pile at construction, so later binding calls never need
			// to create one.
			for( int index = 0; index < mMeshPartsMaterialBindings.Length; ++index )
			{
				mMeshPartsMaterialBindings[index] = new MaterialBindingPile( RenderedModel.MaxBindingsPerMeshPart );
			}
		}

		public void GetBoundingSphere( out BoundingSphere _boundingSphere )
		{
			_boundingSphere = mBoundingSphere;
		}

		/// <summary>
		/// Pushes a new binding onto the named part's pile, names it, and returns its input array
		/// zeroed so that no earlier values remain; the caller fills the inputs in place.
		/// </summary>
		public Vector4[] BindMaterial( string _meshPartName, string _material )
		{
			MaterialBinding newBinding;
			MaterialBindingPile bindings = GetMaterialBindingsForPart( _meshPartName );
			bindings.Push( out newBinding );

			newBinding.mMaterialName = _material;
			Vector4[] inputs = newBinding.mInputs;
			Array.Clear( inputs, 0, inputs.Length );
			return inputs;
		}

		/// <summary>
		/// Returns the inputs of the first binding on the part whose material name matches exactly,
		/// and throws if there is none.
		/// </summary>
		public Vector4[] GetMaterialBindingInputs( string _meshPartName, string _material )
		{
			MaterialBindingPile bindings = GetMaterialBindingsForPart( _meshPartName );
			Int32 numBindings = bindings.Count;

			for( Int32 bindingIndex = 0; bindingIndex < numBindings; ++bindingIndex )
			{
				MaterialBinding binding = bindings[bindingIndex];
				if( String.Equals( binding.mMaterialName, _material ) )
				{
					return binding.mInputs;
				}
			}

			throw new InvalidOperationException( "Could not find binding \"" + _meshPartName + " -> " + _material + "\"" );
		}

		public void ClearMaterials( string _meshPartName )
		{
			MaterialBindingPile bindings = GetMaterialBindingsForPart( _meshPartName );
			bindings.Clear();
		}

		/// <summary>
		/// Zeroes the inputs of each binding in every part before emptying its pile; the per-part
		/// overload above only empties the pile.
		/// </summary>
		public void ClearMaterials()
		{
			foreach( MaterialBindingPile bindingPile in mMeshPartsMaterialBindings )
			{
				Int32 numBindings = bindingPile.Count;
				for( Int32 bindingIndex = 0; bindingIndex < numBindings; ++bindingIndex )
				{
					Array.Clear( bindingPile[bindingIndex].mInputs, 0, MaterialBinding.MaxInputs );
				}

				bindingPile.Clear();
			}
		}

		public void SetAnimation( Animation _animation )
		{
			if( _animation == null )
			{
				mAnimationIndexPlusOne = 0;
				return;
			}

			mAnimationIndexPlusOne = (UInt16)( _animation.mContainerIndex + 1 );
		}

		/// <summary>
		/// Linear, case-sensitive search in which the first equal name wins; its index selects the
		/// pile from the parallel bindings array.
		/// </summary>
		private MaterialBindingPile GetMaterialBindingsForPart( string _meshPartName )
		{
			string[] meshPartNames = mMeshPartNames;

			for( int meshPartIndex = 0; meshPartIndex < meshPartNames.Length; ++meshPartIndex )
			{
				if( String.Equals( meshPartNames[meshPartIndex], _meshPartName ) )
				{
					return mMeshPartsMaterialBindings[meshPartIndex];
				}
			}

			throw new InvalidOperationException( "Mesh part \"" + _meshPartName + "\" not found in model" );
		}
	}
}
