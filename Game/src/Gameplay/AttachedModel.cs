/*
 * Holds a model that follows a parent TransformedObject at a fixed offset. UpdateTransforms has to
 * run after the parent's transforms change each frame, otherwise the child shows the parent's
 * previous placement.
 */
using BELRAVEL;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Dynamics;

namespace Game.Gameplay
{
    sealed class AttachedModel
    {

        public SceneModel mSceneModel;
        public readonly TransformedObject mTransformedObject;
        public Collidable mCollidable;
        public CollidableAttachment mCollidableAttachment;
        public Transform mOffset;

        public Animation mAnimation;

        public bool mIsActive;

        public AttachedModel()
        {
            mTransformedObject = new TransformedObject(0);
            mIsActive = false;
            
            Transform.GetIdentity(ref mTransformedObject.mInternalTransform);
            Transform.GetIdentity(ref mTransformedObject.mDisplayTransform);
        }

        public void UpdateTransforms(
            TransformedObject _parentObject)
        {

            // Both the internal and the display transforms are rebuilt from the parent, so the
            // child matches whichever one a consumer reads.
            Transform.Combine(ref mOffset, ref _parentObject.mInternalTransform, ref mTransformedObject.mInternalTransform);
            Transform.Combine(ref mOffset, ref _parentObject.mDisplayTransform, ref mTransformedObject.mDisplayTransform);

        }

    }

}
