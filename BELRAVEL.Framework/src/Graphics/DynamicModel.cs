/*
 * A scene model that carries a transformed object; it is built only through the internal Create
 * factory because its constructor is private.
 */
using BELRAVEL.Dynamics;
using Microsoft.Xna.Framework;
using System;

namespace BELRAVEL.Framework.Graphics
{
	public sealed class DynamicModel : SceneModel
	{
		public TransformedObject mTransformedObject;

		private DynamicModel( UInt16 _containerIndex )
			: base( _containerIndex )
		{

		}

		internal static DynamicModel Create( UInt16 _containerIndex )
		{
			return new DynamicModel( _containerIndex );
		}
	}
}
