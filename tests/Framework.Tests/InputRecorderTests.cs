using System.IO;
using BELRAVEL.Framework.Input;
using Xunit;

namespace Framework.Tests
{
	public class InputRecorderTests
	{
		static FrameInput Frame( GameInputs _input, int _ms ) { return new FrameInput( _input, (ushort)_ms ); }

		[Fact]
		public void PlaysRecordedFramesBackAndMatchesSequencesWithinEachFrame()
		{
			// Frame 0 holds A, nothing, B (16 ms apart); frame 1 holds X. Layout as InputRecorder reads it.
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( stream );
			foreach( int value in new[] { 2, 0, 3, 4, (int)GameInputs.A, 16, 0, 16, (int)GameInputs.B, 16, (int)GameInputs.X, 16 } )
			{
				writer.Write( value );
			}
			stream.Position = 0;
			InputRecorder recorder = new InputRecorder( stream );
			recorder.PrepareForPlayback();

			Assert.True( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.A, 0 ), Frame( GameInputs.B, 40 ) } ) );
			Assert.False( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.A, 0 ), Frame( GameInputs.B, 20 ) } ) );
			Assert.False( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.B, 100 ), Frame( GameInputs.X, 100 ) } ) );
			// A step of several inputs needs them all in one entry: A and B were never held together.
			Assert.False( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.A | GameInputs.B, 100 ) } ) );

			Assert.True( recorder.NextFrame() );
			Assert.True( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.X, 0 ) } ) );
			Assert.False( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.A, 100 ) } ) );

			Assert.True( recorder.NextFrame() );
			Assert.False( recorder.IsSequenceInBuffer( new[] { Frame( GameInputs.X, 0 ) } ) );
			Assert.False( recorder.NextFrame() );
		}
	}
}
