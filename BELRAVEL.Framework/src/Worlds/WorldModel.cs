using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;

namespace BELRAVEL.Framework.Worlds
{
    //! Instance of a world model (generic).
    public abstract class WorldModel
    {
        /// <summary>
        /// Null unless the model was given animation data.
        /// </summary>
        public Animation mAnimation;
        /// <summary>
        /// Null unless the definition's collision type is nonzero.
        /// </summary>
        public Collidable mCollidable;

        public WorldModel()
        {
            mCollidable = null;
            mAnimation = null;
        }
    }

    //! Instance of a single world static model.
    public sealed class WorldStaticModel : WorldModel
    {
        public StaticModel mStaticModel;

        public WorldStaticModel()
        {
            mStaticModel = null;
        }
    }

    //! Instance of a single world dynamic model.
    public sealed class WorldDynamicModel : WorldModel
    {
        public DynamicModel mDynamicModel;
        public DynamicObject mDynamicObject;
        /// <summary>
        /// Null for dynamic models without collision.
        /// </summary>
        public CollidableAttachment mCollidableAttachment;

        public WorldDynamicModel()
        {
            mDynamicModel = null;
            mDynamicObject = null;
            mCollidableAttachment = null;
        }
    }
}
