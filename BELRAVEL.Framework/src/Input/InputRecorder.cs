/*
 * Records one controller's buffered input for each frame into a flat array and stores where each
 * frame's slice starts. Later it replays the recording frame by frame, matching sequences against
 * the current frame's slice. For recording, call PrepareForRecord and then SaveFrame once per
 * frame. For playback, call PrepareForPlayback, then use IsSequenceInBuffer and NextFrame. A
 * recording can also be loaded from a stream.
 */
using BELRAVEL.Common;
using System;
using System.IO;

namespace BELRAVEL.Framework.Input
{
	public sealed class InputRecorder
	{
		private FrameInput[] mBuffer;
		private int[] mFramePointers;
		private int mRecordPointer;
		private int mRecordFrameCount;
		private int mPlaybackFrame;
		private Byte mControllerIndex;

		public InputRecorder( Byte _controllerIndex, int _maxFrames )
		{
			mControllerIndex = _controllerIndex;

			mFramePointers = new int[_maxFrames];
			// Each saved frame copies at most BufferSize entries, so this array fits _maxFrames
			// frames.
			mBuffer = new FrameInput[_maxFrames*InputManager.BufferSize];
		}

		public InputRecorder( Stream _inputStream )
		{
			using( BinaryReader reader = new BinaryReader( _inputStream ) )
			{
				// Stream layout, all Int32: frame count, that many start offsets, total entry
				// count, then one flags and elapsed-time pair per entry. Disposing the reader also
				// closes _inputStream.
				mRecordFrameCount = reader.ReadInt32();

				mFramePointers = new int[mRecordFrameCount];
				for( int frameIndex = 0; frameIndex < mRecordFrameCount; ++frameIndex )
				{
					mFramePointers[frameIndex] = reader.ReadInt32();
				}

				mRecordPointer = reader.ReadInt32();
				mBuffer = new FrameInput[mRecordPointer];

				for( int bufferIndex = 0; bufferIndex < mRecordPointer; ++bufferIndex )
				{
					mBuffer[bufferIndex] = new FrameInput( (GameInputs)reader.ReadInt32(), (UInt16)reader.ReadInt32() );
				}
			}
		}

		public void PrepareForRecord()
		{
			mRecordFrameCount = 0;
			mRecordPointer = 0;
		}

		public void PrepareForPlayback()
		{
			mPlaybackFrame = 0;
		}

		public void SaveFrame()
		{
			// Once the frame table is full, further frames are dropped without notice.
			if( mRecordFrameCount == mFramePointers.Length ) return;

			// The frame's start offset is stored before the copy advances mRecordPointer past its
			// entries.
			mFramePointers[mRecordFrameCount] = mRecordPointer;
			mRecordPointer = Singleton<InputManager>.GetInstance().CopyBuffer( mControllerIndex, mBuffer, mRecordPointer );
			++mRecordFrameCount;
		}

		/// <summary>
		/// With 2 recorded frames, two calls return true (reaching 1, then 2), and a third returns
		/// false.
		/// </summary>
		public bool NextFrame()
		{
			if( mPlaybackFrame == mRecordFrameCount ) return false;
			++mPlaybackFrame;
			return true;
		}

		public bool IsSequenceInBuffer( FrameInput[] _sequence )
		{
			if( mPlaybackFrame == mRecordFrameCount ) return false;

			int limit;
			// The last frame's slice ends at the total written, and earlier slices end where the
			// next frame begins. For example, with starts 0, 3, 6 and 8 entries written, frame 1
			// is [3,6) and frame 2 is [6,8).
			if( mPlaybackFrame == mRecordFrameCount - 1 )
			{
				limit = mRecordPointer;
			}
			else
			{
				limit = mFramePointers[mPlaybackFrame + 1];
			}

			int startPoint = mFramePointers[mPlaybackFrame];
			return InputHelper.IsSequenceInBuffer( _sequence, mBuffer, startPoint, limit );
		}
	}
}
