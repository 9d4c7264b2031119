/*
 * Content readers that rebuild three value types from compiled content. Each Read pulls the fields
 * in a fixed order with ReadObject, ignores any existing instance and passes the fields to the
 * type's constructor. The order must match the writer's order, as Animations.Pose writes scale,
 * then orientation, then translation.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using BELRAVEL.Content;

namespace BELRAVEL.Content
{
	/// <summary>
	/// Readers for the value types held in arrays by the animation and sprite sheet readers; each
	/// field is read in declaration order.
	/// </summary>
	public sealed class TransformReader : ContentTypeReader<Transform>
	{
		protected override Transform Read(ContentReader _input, Transform _existingInstance)
		{
			// ReadObject expects a type-reader index before each value, which is why the builder
			// puts an Obj call before every field. Reordering these lines would misread every
			// later field.
			float scale = _input.ReadObject<float>();
			Quaternion orientation = _input.ReadObject<Quaternion>();
			Vector3 translation = _input.ReadObject<Vector3>();

			return new Transform(ref scale, ref orientation, ref translation);
		}
	}

	public sealed class SpriteSheetSampleReader : ContentTypeReader<SpriteSheetSample>
	{
		protected override SpriteSheetSample Read(ContentReader _input, SpriteSheetSample _existingInstance)
		{
			Vector2 offset = _input.ReadObject<Vector2>();
			Vector2 size = _input.ReadObject<Vector2>();

			return new SpriteSheetSample(ref offset, ref size);
		}
	}

	public sealed class SpriteAnimationFrameReader : ContentTypeReader<SpriteAnimationFrame>
	{
		protected override SpriteAnimationFrame Read(ContentReader _input, SpriteAnimationFrame _existingInstance)
		{
			// The builder writes 0 here, and its sheet holds a single sample.
			UInt16 sheetSample = _input.ReadObject<UInt16>();
			float time = _input.ReadObject<float>();
			Vector2 frameOffset = _input.ReadObject<Vector2>();
			Vector4 color = _input.ReadObject<Vector4>();
			float scale = _input.ReadObject<float>();
			float roll = _input.ReadObject<float>();

			return new SpriteAnimationFrame(sheetSample, time, ref frameOffset, ref color, ref scale, ref roll);
		}
	}
}
