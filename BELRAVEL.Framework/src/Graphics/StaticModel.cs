/*
 * A scene model with a transform that also tracks the octree node objects referring to it, held in
 * a Pile constructed with 32, so it can unlink itself from the tree; only Create builds one.
 */
using BELRAVEL.Common;
using BELRAVEL.Graphics.OctTree;
using Microsoft.Xna.Framework;
using System;

namespace BELRAVEL.Framework.Graphics
{
	public sealed class StaticModel : SceneModel
	{
		public Transform mTransform;

		internal readonly Pile<OctTreeNodeObject> mOctTreeNodeReferences;

		private StaticModel( UInt16 _containerIndex )
			: base( _containerIndex )
		{
			mOctTreeNodeReferences = new Pile<OctTreeNodeObject>( 32 );
		}

		/// <summary>
		/// Calls RemoveFromTree on each recorded node object, then empties the list, so a second
		/// call does nothing.
		/// </summary>
		internal void RemoveFromOctTree()
		{
			Pile<OctTreeNodeObject> treeNodeReferences = mOctTreeNodeReferences;
			int numReferences = treeNodeReferences.Count;
			for( int referenceIndex = 0; referenceIndex < numReferences; ++referenceIndex )
			{
				treeNodeReferences[referenceIndex].RemoveFromTree();
			}
			treeNodeReferences.Clear();
		}

		internal static StaticModel Create( UInt16 _containerIndex )
		{
			return new StaticModel( _containerIndex );
		}
	}
}
