/*
 * An Actor that also holds prop state, the state agent PropManager updates each fixed step, and
 * collision data read from its collidable.
 */
using BELRAVEL;
using BELRAVEL.Framework.Graphics;
namespace Game.Gameplay.Props
{
	internal sealed class Prop : Actor
	{
		#region Instance Members

		public PropState mState;
		public IStateAgent<Prop> mStateAgent;
		public Microsoft.Xna.Framework.Vector2[] mCollisionPolygon;

		// Constructor
		public Prop(GameplayContext _gameplayContext, ushort _containerIndex) :
			base(_gameplayContext, _containerIndex)
		{
		}

		#endregion
	}
}
