/*
 * Draws a screen-aligned textured quad as two indexed triangles, reusing one vertex array whose
 * positions are rewritten on every call. The constructor sets the texture coordinates, shifted by
 * half a pixel, and the index order. Render moves the four corners to the given clip-space
 * rectangle, and RenderFullScreen passes the fixed corners from -1 to 1.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL.Graphics
{
	internal sealed class QuadRenderer
	{
		private readonly VertexPositionTexture[] mVertices;
		private readonly GraphicsDevice mGraphicsDevice;

		private readonly short[] mIndexBuffer;

		private Vector2 mFullScreenMinPoint;
		private Vector2 mFullScreenMaxPoint;

		public QuadRenderer( GraphicsDevice _graphicsDevice, ref Vector2 _inverseViewportSize )
		{
			mGraphicsDevice = _graphicsDevice;

			// Half a pixel in texture units: an 800-wide viewport gives an inverse of 0.00125 and
			// an offset of 0.000625, which is added to every texture coordinate.
			Vector2 halfPixel = new Vector2( 0.5f * _inverseViewportSize.X, 0.5f * _inverseViewportSize.Y );
			// Z stays at 1, while X and Y are placeholders that Render overwrites before each
			// draw.
			mVertices = new VertexPositionTexture[] {
				new VertexPositionTexture( new Vector3{ X = 0.0f, Y = 0.0f, Z = 1.0f }, new Vector2 { X = 1.0f, Y = 1.0f } + halfPixel ),
				new VertexPositionTexture( new Vector3 { X = 0.0f, Y = 0.0f, Z = 1.0f }, new Vector2 { X = 0.0f, Y = 1.0f } + halfPixel ),
				new VertexPositionTexture( new Vector3 { X = 0.0f, Y = 0.0f, Z = 1.0f }, new Vector2 { X = 0.0f, Y = 0.0f } + halfPixel ),
				new VertexPositionTexture( new Vector3 { X = 0.0f, Y = 0.0f, Z = 1.0f }, new Vector2 { X = 1.0f, Y = 0.0f } + halfPixel )
			};

			// Triangles 0-1-2 and 2-3-0 share the diagonal between vertices 0 and 2.
			mIndexBuffer = new short[] { 0, 1, 2, 2, 3, 0 };

			mFullScreenMinPoint = new Vector2 { X = -1.0f, Y = -1.0f };
			mFullScreenMaxPoint = new Vector2 { X = 1.0f, Y = 1.0f };
		}

		public void RenderFullScreen()
		{
			Render( ref mFullScreenMinPoint, ref mFullScreenMaxPoint );
		}

		public unsafe void Render( ref Vector2 _minPoint, ref Vector2 _maxPoint )
		{
			// Corners are written in the texture-coordinate order, so vertex 0 at (max.X, min.Y),
			// the bottom right, gets UV (1,1), and clip-space bottom maps to texture V of 1.
			fixed( VertexPositionTexture* vertices = mVertices )
			{
				VertexPositionTexture* vertex = vertices;
				vertex->Position.X = _maxPoint.X;
				vertex->Position.Y = _minPoint.Y;
				vertex++;
				vertex->Position.X = _minPoint.X;
				vertex->Position.Y = _minPoint.Y;
				vertex++;
				vertex->Position.X = _minPoint.X;
				vertex->Position.Y = _maxPoint.Y;
				vertex++;
				vertex->Position.X = _maxPoint.X;
				vertex->Position.Y = _maxPoint.Y;
			}

			// Four vertices, six indices, two triangles; the corners from the last Render call are
			// what get drawn.
			mGraphicsDevice.DrawUserIndexedPrimitives(
				PrimitiveType.TriangleList,
				mVertices,
				0, 4,
				mIndexBuffer,
				0, 2 );
		}
	}
}
