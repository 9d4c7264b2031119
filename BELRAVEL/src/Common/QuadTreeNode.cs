/*
 * Builds the whole 2D tree at construction, and files objects as entries linked into each leaf
 * whose box their box overlaps. Every node holds the same pre-allocated container of entries:
 * insertion takes entries from it, and Remove gives them back. Each leaf keeps a doubly linked
 * list with a head and a tail. The entries pushed during insertion are what a caller keeps so it
 * can later unlink an object from each leaf it was filed in.
 */
using System;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Common
{
    /// <summary>
    /// A node of the 2D broad phase. Each axis given more than one division is halved, down to
    /// leaves; objects are listed only in the leaves their bounding box overlaps.
    /// </summary>
    public sealed class QuadTreeNode
    {
        public BoundingBox2D            mBoundingBox;
        public readonly Boolean         mIsLeafNode;
        public readonly Int32           mChildNodeCount;
        public readonly QuadTreeNode[]  mChildNodes;
        public QuadTreeNodeObject       mObjectsStart;
        /// <summary>
        /// Tail of the leaf's list, so appending needs no walk.
        /// </summary>
        public QuadTreeNodeObject       mObjectsEnd;

        /// <summary>
        /// The constructor passes this container down, so every node in one tree shares it.
        /// </summary>
        internal readonly PreAllocatedContainer< QuadTreeNodeObject > mNodeObjects;

        public QuadTreeNode( ref BoundingBox2D _boundingBox, PreAllocatedContainer< QuadTreeNodeObject > _nodeObjects, Int32 _divisionsX, Int32 _divisionsY )
        {
            mBoundingBox = _boundingBox;
            mNodeObjects = _nodeObjects;
            // A count of 1, 0 or less on both axes gives a leaf.
            mIsLeafNode = ( _divisionsX <= 1 ) && ( _divisionsY <= 1 );

            if ( mIsLeafNode )
            {
                return;
            }

            // An axis with divisions left splits in two and the other stays whole, so an inner
            // node has 2 or 4 children.
            Int32 splitsX = ( _divisionsX > 1 ) ? 2 : 1;
            Int32 splitsY = ( _divisionsY > 1 ) ? 2 : 1;
            Vector2 childSize = ( _boundingBox.mMaxPoint - _boundingBox.mMinPoint ) / new Vector2( splitsX, splitsY );

            mChildNodeCount = splitsX * splitsY;
            mChildNodes = new QuadTreeNode[ mChildNodeCount ];

            for ( Int32 childIndex = 0; childIndex < mChildNodeCount; ++childIndex )
            {
                BoundingBox2D childBox;
                // Child indices run along X first: with both axes split, 0 is at (min X, min Y), 1
                // at (max X, min Y), 2 at (min X, max Y) and 3 at (max X, max Y) of the parent.
                childBox.mMinPoint = _boundingBox.mMinPoint + childSize * new Vector2( childIndex % splitsX, childIndex / splitsX );
                childBox.mMaxPoint = childBox.mMinPoint + childSize;
                // Divisions pass down halved by integer division: 8 gives 4, 2, 1 (eight leaves
                // along that axis), while 6 gives 3 then 1, so only four leaves.
                mChildNodes[ childIndex ] = new QuadTreeNode( ref childBox, _nodeObjects, _divisionsX / splitsX, _divisionsY / splitsY );
            }
        }

        /// <summary>
        /// Links a new entry for _objectIndex at the end of every leaf the box overlaps and pushes
        /// each entry onto _nodeObjects. _workPile is scratch space for the walk.
        /// </summary>
        public void InsertObjectIntoTree( UInt16 _objectIndex, ref BoundingBox2D _boundingBox, Pile< QuadTreeNodeObject > _nodeObjects, Pile< QuadTreeNode > _workPile )
        {
            // The pile is used as a stack, so the walk is depth-first.
            _workPile.Clear();
            _workPile.Push( this );

            do
            {
                QuadTreeNode node = _workPile.Pop();

                // Bounds are inclusive, so a box lying exactly on a shared edge is filed in both
                // leaves.
                if ( !BELRAVELUtil.Overlaps( ref node.mBoundingBox, ref _boundingBox ) )
                {
                    continue;
                }

                if ( node.mIsLeafNode )
                {
                    QuadTreeNodeObject nodeObject = mNodeObjects.GetFreeObject();
                    nodeObject.mObjectIndex = _objectIndex;
                    nodeObject.mNode = node;
                    // Appending at the tail keeps each leaf's list in insertion order.
                    nodeObject.mPrevious = node.mObjectsEnd;

                    if ( node.mObjectsEnd != null )
                    {
                        node.mObjectsEnd.mNext = nodeObject;
                    }
                    else
                    {
                        // An empty leaf has no tail, so the new entry becomes its head as well.
                        node.mObjectsStart = nodeObject;
                    }

                    node.mObjectsEnd = nodeObject;
                    // The caller gets one entry per leaf touched, which is what Remove is later
                    // called on.
                    _nodeObjects.Push( nodeObject );
                }
                else
                {
                    for ( Int32 childIndex = 0; childIndex < node.mChildNodeCount; ++childIndex )
                    {
                        _workPile.Push( node.mChildNodes[ childIndex ] );
                    }
                }
            }
            while ( _workPile.Count > 0 );
        }
    }

    /// <summary>
    /// One object's entry in one leaf's doubly linked list.
    /// </summary>
    public sealed class QuadTreeNodeObject : ContainedObject
    {
        public UInt16               mObjectIndex;
        public QuadTreeNodeObject   mNext;
        public QuadTreeNodeObject   mPrevious;
        /// <summary>
        /// The leaf holding this entry; Remove reaches the list's head and tail through it.
        /// </summary>
        internal QuadTreeNode       mNode;

        private QuadTreeNodeObject( UInt16 _containerIndex )
            : base( _containerIndex )
        {
        }

        public static QuadTreeNodeObject Create( UInt16 _containerIndex )
        {
            return new QuadTreeNodeObject( _containerIndex );
        }

        /// <summary>
        /// Unlinks the entry from its leaf and gives it back to the tree's container.
        /// </summary>
        public void Remove()
        {
            QuadTreeNode node = mNode;

            // Without a previous entry this one is the head, so the head moves on to the next.
            if ( mPrevious != null )
            {
                mPrevious.mNext = mNext;
            }
            else
            {
                node.mObjectsStart = mNext;
            }

            if ( mNext != null )
            {
                mNext.mPrevious = mPrevious;
            }
            else
            {
                // Without a next entry this one is the tail, so the tail moves back.
                node.mObjectsEnd = mPrevious;
            }

            // Insertion sets mPrevious but not mNext, so a reused entry relies on mNext being
            // cleared here.
            mNext = null;
            mPrevious = null;
            mNode = null;
            node.mNodeObjects.FreeObject( mContainerIndex );
        }
    }
}
