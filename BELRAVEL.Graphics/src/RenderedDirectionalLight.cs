/*
 * Plain per-frame data for one directional light: its direction, light colour and ambient colour.
 */
using Microsoft.Xna.Framework;

namespace BELRAVEL.Graphics
{
	public sealed class RenderedDirectionalLight
	{
		public Vector3 mDirection;
		public Vector3 mColor;
		public Vector3 mAmbientColor;

		public RenderedDirectionalLight() { }
	}
}
