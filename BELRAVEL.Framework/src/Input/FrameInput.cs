/*
 * Holds one frame's input flags and elapsed milliseconds. For a frame holding only A,
 * Contains(A|B) is false and ContainsAny(A|B) is true; Contains(None) is always true.
 */
using BELRAVEL.Common;

namespace BELRAVEL.Framework.Input
{
	public struct FrameInput
	{
		public readonly ushort mElapsedMilliseconds;
		public readonly GameInputs mInput;

		public FrameInput( GameInputs _input, ushort _elapsedMilliseconds )
		{
			mInput = _input;
			mElapsedMilliseconds = _elapsedMilliseconds;
		}

		public bool ContainsAny( GameInputs _input )
		{
			return ((mInput & _input) != 0);
		}

		public bool Contains( GameInputs _input )
		{
			return ((mInput & _input) == _input);
		}
	}
}
