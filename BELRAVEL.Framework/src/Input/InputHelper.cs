/*
 * Queries over buffered per-frame inputs. These check whether any frame shares a flag with a mask,
 * whether a single frame holds all of its flags, and whether an ordered sequence of inputs appears
 * with each step inside its own time window. The sequence match walks the entries forward once,
 * and each step resumes on the entry where the previous step matched.
 */
using BELRAVEL.Common;
using System;

namespace BELRAVEL.Framework.Input
{
	public static class InputHelper
	{
		/// <summary>
		/// Returns true if at least one frame shares any flag with _gameInput; an empty buffer
		/// gives false.
		/// </summary>
		public static bool IsAnyInBuffer( GameInputs _gameInput, CircularBuffer<FrameInput> _buffer )
		{
			NodeItemEnumerator<FrameInput> enumerator = _buffer.GetEnumerator();
			FrameInput frameInput = new FrameInput();

			if( enumerator.MoveNext() )
			{
				do
				{
					enumerator.GetCurrent( ref frameInput );
					if( frameInput.ContainsAny( _gameInput ) ) return true;
				}
				while( enumerator.MoveNext() );
			}

			return false;
		}

		/// <summary>
		/// A single frame must hold every flag; flags spread across different frames do not count.
		/// </summary>
		public static bool IsInBuffer( GameInputs _gameInput, CircularBuffer<FrameInput> _buffer )
		{
			NodeItemEnumerator<FrameInput> enumerator = _buffer.GetEnumerator();
			FrameInput frameInput = new FrameInput();

			if( enumerator.MoveNext() )
			{
				do
				{
					enumerator.GetCurrent( ref frameInput );
					if( frameInput.Contains( _gameInput ) ) return true;
				}
				while( enumerator.MoveNext() );
			}

			return false;
		}

		/// <summary>
		/// Each step's mElapsedMilliseconds is the most time allowed between the entry where the
		/// step starts and its matching entry. An empty sequence returns true whenever the buffer
		/// is not empty.
		/// </summary>
		public static bool IsSequenceInBuffer( FrameInput[] _sequence, CircularBuffer<FrameInput> _buffer )
		{
			NodeItemEnumerator<FrameInput> enumerator = _buffer.GetEnumerator();
			if( !enumerator.MoveNext() ) return false;

			FrameInput sourceInput = new FrameInput();
			for( int sequenceIndex = 0; sequenceIndex < _sequence.Length; ++sequenceIndex )
			{
				bool foundInput = false;
				Int32 localTimer = 0;
				Int32 accumulatedTime = 0;
				FrameInput currentInput = _sequence[sequenceIndex];

				do
				{
					enumerator.GetCurrent( ref sourceInput );

					// localTimer is 0 on the first pass, so the starting entry adds no time. For
					// example, with a start entry of 16 ms followed by 17 and 15, a match on the
					// third entry gives 32.
					accumulatedTime += sourceInput.mElapsedMilliseconds * localTimer;
					localTimer = 1;

					if( sourceInput.Contains( currentInput.mInput ) )
					{
						// A match that comes too late fails the whole sequence instead of
						// searching on.
						foundInput = ( accumulatedTime <= currentInput.mElapsedMilliseconds );
						// Breaking leaves the enumerator on the matched entry, so the next step
						// begins there and can match the same frame.
						break;
					}
				}
				while( enumerator.MoveNext() );

				if( !foundInput ) return false;
			}

			return true;
		}

		/// <summary>
		/// The same match over recorded entries, from _start up to but not including _limit.
		/// </summary>
		public static bool IsSequenceInBuffer( FrameInput[] _sequence, FrameInput[] _buffer, int _start, int _limit )
		{
			// An empty range matches nothing, even an empty sequence.
			if( _start == _limit ) return false;

			int bufferIndex = _start;
			for( int sequenceIndex = 0; sequenceIndex < _sequence.Length; ++sequenceIndex )
			{
				bool foundInput = false;
				Int32 localTimer = 0;
				Int32 accumulatedTime = 0;
				FrameInput currentInput = _sequence[sequenceIndex];

				do
				{
					FrameInput sourceInput = _buffer[bufferIndex];
					accumulatedTime += sourceInput.mElapsedMilliseconds * localTimer;
					localTimer = 1;

					if( sourceInput.Contains( currentInput.mInput ) )
					{
						foundInput = ( accumulatedTime <= currentInput.mElapsedMilliseconds );
						break;
					}
				}
				while( ++bufferIndex < _limit );

				if( !foundInput ) return false;
			}

			return true;
		}
	}
}
