/*
 * Directional light data (position, color and ambient color as Vector3 values) kept in the
 * container slot given by index; only the internal Create factory builds one.
 */
using BELRAVEL.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Framework.Graphics
{
	public sealed class SceneDirectionalLight : ContainedObject
	{
		public Vector3 mPosition;
		public Vector3 mColor;
		public Vector3 mAmbientColor;

		private SceneDirectionalLight( ushort _containerIndex )
			: base( _containerIndex )
		{

		}

		internal static SceneDirectionalLight Create( ushort _containerIndex )
		{
			return new SceneDirectionalLight( _containerIndex );
		}
	}
}
