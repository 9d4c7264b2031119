/*
 * Rebuilds a BELRAVELModel from compiled content. C# evaluates arguments left to right, so the
 * constructor's argument order is the order the values must appear in the stream.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BELRAVEL.Content;

namespace BELRAVEL.Content
{
	public sealed class BELRAVELModelReader : ContentTypeReader<BELRAVELModel>
	{
		protected override BELRAVELModel Read(ContentReader _input, BELRAVELModel _existingInstance)
        {
            return new BELRAVELModel(
                _input.ReadObject<Model>(),
                _input.ReadObject<string[]>(),
                _input.ReadObject<Microsoft.Xna.Framework.BoundingSphere>(),
                _input.ReadObject<Microsoft.Xna.Framework.Vector2[]>(),
                _input.ReadObject<bool>());
        }
	}
}
