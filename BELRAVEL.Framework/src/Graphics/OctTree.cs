using System;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Graphics.OctTree
{
	/// <summary>
	/// A node of the static models' culling tree. Each axis given more than one division is
	/// halved, down to leaves; objects are listed only in the leaves their bounding sphere touches.
	/// </summary>
	public sealed class OctTreeNode
	{
		public BoundingBox mBoundingBox;
		public BoundingSphere mBoundingSphere;
		public readonly Boolean mIsLeafNode;
		public readonly Int32 mChildNodeCount;
		public readonly OctTreeNode[] mChildNodes;
		public OctTreeNodeObject mObjectsStart;

		internal readonly PreAllocatedContainer<OctTreeNodeObject> mNodeObjects;

		public OctTreeNode( ref BoundingBox _boundingBox, PreAllocatedContainer<OctTreeNodeObject> _nodeObjects,
			Int32 _divisionsX, Int32 _divisionsY, Int32 _divisionsZ )
		{
			mBoundingBox = _boundingBox;
			mBoundingSphere = BoundingSphere.CreateFromBoundingBox( _boundingBox );
			mNodeObjects = _nodeObjects;
			mIsLeafNode = ( _divisionsX <= 1 ) && ( _divisionsY <= 1 ) && ( _divisionsZ <= 1 );

			if( mIsLeafNode )
			{
				return;
			}

			Int32 splitsX = ( _divisionsX > 1 ) ? 2 : 1;
			Int32 splitsY = ( _divisionsY > 1 ) ? 2 : 1;
			Int32 splitsZ = ( _divisionsZ > 1 ) ? 2 : 1;
			Vector3 childSize = ( _boundingBox.Max - _boundingBox.Min ) / new Vector3( splitsX, splitsY, splitsZ );

			mChildNodeCount = splitsX * splitsY * splitsZ;
			mChildNodes = new OctTreeNode[mChildNodeCount];

			for( Int32 childIndex = 0; childIndex < mChildNodeCount; ++childIndex )
			{
				BoundingBox childBox;
				childBox.Min = _boundingBox.Min + childSize * new Vector3( childIndex % splitsX,
					( childIndex / splitsX ) % splitsY, childIndex / ( splitsX * splitsY ) );
				childBox.Max = childBox.Min + childSize;
				mChildNodes[childIndex] = new OctTreeNode( ref childBox, _nodeObjects,
					_divisionsX / splitsX, _divisionsY / splitsY, _divisionsZ / splitsZ );
			}
		}

		/// <summary>
		/// Links a new entry for _objectIndex at the head of every leaf the sphere touches and pushes
		/// each entry onto _nodeReferences. _workPile is scratch space for the walk.
		/// </summary>
		public void InsertObjectIntoTree( UInt16 _objectIndex, ref BoundingSphere _boundingSphere,
			Pile<OctTreeNodeObject> _nodeReferences, Pile<OctTreeNode> _workPile )
		{
			_workPile.Clear();
			_workPile.Push( this );

			do
			{
				OctTreeNode node = _workPile.Pop();
				Boolean intersects;
				node.mBoundingBox.Intersects( ref _boundingSphere, out intersects );

				if( !intersects )
				{
					continue;
				}

				if( node.mIsLeafNode )
				{
					OctTreeNodeObject nodeObject = mNodeObjects.GetFreeObject();
					nodeObject.mObjectIndex = _objectIndex;
					nodeObject.mNode = node;
					nodeObject.mPrevious = null;
					nodeObject.mNext = node.mObjectsStart;

					if( node.mObjectsStart != null )
					{
						node.mObjectsStart.mPrevious = nodeObject;
					}

					node.mObjectsStart = nodeObject;
					_nodeReferences.Push( nodeObject );
				}
				else
				{
					for( Int32 childIndex = 0; childIndex < node.mChildNodeCount; ++childIndex )
					{
						_workPile.Push( node.mChildNodes[childIndex] );
					}
				}
			}
			while( _workPile.Count > 0 );
		}
	}

	/// <summary>
	/// One object's entry in one leaf's doubly linked list.
	/// </summary>
	public sealed class OctTreeNodeObject : ContainedObject
	{
		public UInt16 mObjectIndex;
		public OctTreeNodeObject mNext;
		public OctTreeNodeObject mPrevious;
		internal OctTreeNode mNode;

		private OctTreeNodeObject( UInt16 _containerIndex )
			: base( _containerIndex )
		{
		}

		public static OctTreeNodeObject Create( UInt16 _containerIndex )
		{
			return new OctTreeNodeObject( _containerIndex );
		}

		/// <summary>
		/// Unlinks the entry from its leaf and gives it back to the tree's container.
		/// </summary>
		public void RemoveFromTree()
		{
			OctTreeNode node = mNode;

			if( mPrevious != null )
			{
				mPrevious.mNext = mNext;
			}
			else
			{
				node.mObjectsStart = mNext;
			}

			if( mNext != null )
			{
				mNext.mPrevious = mPrevious;
			}

			mNext = null;
			mPrevious = null;
			mNode = null;
			node.mNodeObjects.FreeObject( mContainerIndex );
		}
	}
}
