/*
 * Reads sprite animation content. ReadObject on the dictionary reaches the clip reader for each
 * value, and each reader's argument order, evaluated left to right, is the stream order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;

namespace BELRAVEL.Content
{
	public sealed class SpriteSheetAnimationDataReader : ContentTypeReader<SpriteAnimationData>
	{
		protected override SpriteAnimationData Read(ContentReader _input, SpriteAnimationData _existingInstance)
		{
			// The clip dictionary comes before the sheet samples in the stream.
			return new SpriteAnimationData(
				_input.ReadObject<Dictionary<string, SpriteAnimationClip>>(),
                _input.ReadObject<SpriteSheetSample[]>());
		}
	}

	public sealed class SpriteSheetAnimationReader : ContentTypeReader<SpriteAnimationClip>
	{
		protected override SpriteAnimationClip Read(ContentReader _input, SpriteAnimationClip _existingInstance)
		{
			// Frames come before duration in the stream, in the order the class declares its fields.
			return new SpriteAnimationClip(
                _input.ReadObject<SpriteAnimationFrame[]>(),
                _input.ReadObject<float>());
		}
	}
}
