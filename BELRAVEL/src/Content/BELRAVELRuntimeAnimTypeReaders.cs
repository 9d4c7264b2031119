/*
 * Deserializes skeletal animation content. ReadObject on the nested clip array reaches the clip
 * reader, and that reader's keyframe array reaches the keyframe reader. Each reader's argument
 * order, evaluated left to right, fixes the stream layout.
 */
using System;
using Microsoft.Xna.Framework.Content;
using BELRAVEL.Content;

namespace BELRAVEL.Content
{
	public sealed class AnimationDataReader : ContentTypeReader<AnimationData>
	{
		protected override AnimationData Read(ContentReader _input, AnimationData _existingInstance)
		{
            return new AnimationData(
                _input.ReadObject<string[]>(),
                _input.ReadObject<AnimationClip[]>(),
                _input.ReadObject<Transform[]>(),
                _input.ReadObject<Transform[]>(),
                _input.ReadObject<UInt16[]>());
		}
	}
	
	public sealed class AnimationClipReader : ContentTypeReader<AnimationClip>
	{
		protected override AnimationClip Read(ContentReader _input, AnimationClip _existingInstance)
		{
            // The value is read into a local first because the constructor takes duration by ref,
            // which needs a variable. This also keeps duration as the first value read.
            float duration = _input.ReadObject<float>();

			return new AnimationClip(
                ref duration,
                _input.ReadObject<UInt16[]>(),
				_input.ReadObject<Keyframe[]>(),
				_input.ReadObject<Transform[]>());
		}
	}
	
	public sealed class KeyframeReader : ContentTypeReader<Keyframe>
	{
		protected override Keyframe Read(ContentReader _input, Keyframe _existingInstance)
		{
			return new Keyframe(
				_input.ReadObject<float>(),
                _input.ReadObject<UInt16>());
		}
	}
}
