/*
 * Polls the keyboard and four gamepads on each Update. It turns each pad's sticks, face and menu
 * buttons and triggers into one GameInputs value and enqueues it, together with the frame's
 * elapsed time, into that player's three-entry circular buffer. The query methods pass a
 * controller's buffer to InputHelper, and CopyBuffer lets a recorder snapshot one.
 */
using BELRAVEL.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;

namespace BELRAVEL.Framework.Input
{
	public sealed class InputManager
	{
		/// <summary>
		/// InputRecorder reserves this many entries for each recorded frame.
		/// </summary>
		public const int BufferSize = 3;
		public const int MaxPlayers = 4;

		/// <summary>
		/// One buffer per player, indexed by controller index; indexes of MaxPlayers or more throw.
		/// </summary>
		private CircularBuffer<FrameInput>[] mInputBuffers;

		/// <summary>
		/// Refreshed at the start of each Update; keys are not turned into GameInputs here.
		/// </summary>
		public KeyboardState mKeyboardState;
		
		public InputManager()
		{
			mInputBuffers = new CircularBuffer<FrameInput>[MaxPlayers];
			for( int index = 0; index < MaxPlayers; ++index )
			{
				mInputBuffers[index] = new CircularBuffer<FrameInput>( BufferSize );
			}
		}

		public void ClearBuffers()
		{
			foreach( CircularBuffer<FrameInput> buffer in mInputBuffers )
			{
				buffer.Clear();
			}
		}

		public bool IsAnyInBuffer( GameInputs _gameInput, Byte _controllerIndex )
		{
			return InputHelper.IsAnyInBuffer( _gameInput, mInputBuffers[_controllerIndex] );
		}

		public bool IsInBuffer( GameInputs _gameInput, Byte _controllerIndex = 0 )
		{
			return InputHelper.IsInBuffer( _gameInput, mInputBuffers[_controllerIndex] );
		}

		public bool IsSequenceInBuffer( FrameInput[] _sequence, Byte _controllerIndex )
		{
			return InputHelper.IsSequenceInBuffer( _sequence, mInputBuffers[_controllerIndex] );
		}

		/// <summary>
		/// Writes the controller's buffered frames into _output from _writeStart in enumeration
		/// order and returns the index just past the last entry written; an empty buffer returns
		/// _writeStart. _output needs room for up to BufferSize entries.
		/// </summary>
		public int CopyBuffer( Byte _controllerIndex, FrameInput[] _output, int _writeStart )
		{
			int writePointer = _writeStart;
			NodeItemEnumerator<FrameInput> enumerator = mInputBuffers[_controllerIndex].GetEnumerator();

			if( enumerator.MoveNext() )
			{
				do
				{
					enumerator.GetCurrent( ref _output[writePointer] );
					++writePointer;
				}
				while( enumerator.MoveNext() );
			}

			return writePointer;
		}

		public unsafe void Update( GameTime _gameTime )
		{
			mKeyboardState = Keyboard.GetState();
			// Stick axes count only beyond ±0.35, so slight drift near the centre reads as no
			// direction.
			float joystickThresholdMore = 0.35f;
			float joystickThresholdLess = -joystickThresholdMore;
			// Milliseconds is the TimeSpan's millisecond component (0–999), so a 1.2 s frame is
			// stored as 200.
			UInt16 elapsedMilliseconds = (UInt16)_gameTime.ElapsedGameTime.Milliseconds;

			for( int index = 0; index < MaxPlayers; ++index )
			{
				GamePadState state = GamePad.GetState( (PlayerIndex)index );
				GameInputs input = GameInputs.None;
				GameInputs analogLeft = GameInputs.None;
				GameInputs analogRight = GameInputs.None;

				{
					Boolean analogInput;
					Int32 convertFlag;

					Vector2 leftStick = state.ThumbSticks.Left;

					// On an axis only one of the two opposite directions can be set; positive Y
					// means up on XNA thumbsticks.
					convertFlag = BELRAVELUtil.IsLessThan( ref leftStick.X, ref joystickThresholdLess );
					analogLeft |= ResolveIntToInput( convertFlag, GameInputs.LeftAnalogLeft );

					convertFlag = BELRAVELUtil.IsMoreThan( ref leftStick.X, ref joystickThresholdMore );
					analogLeft |= ResolveIntToInput( convertFlag, GameInputs.LeftAnalogRight );

					convertFlag = BELRAVELUtil.IsMoreThan( ref leftStick.Y, ref joystickThresholdMore );
					analogLeft |= ResolveIntToInput( convertFlag, GameInputs.LeftAnalogUp );

					convertFlag = BELRAVELUtil.IsLessThan( ref leftStick.Y, ref joystickThresholdLess );
					analogLeft |= ResolveIntToInput( convertFlag, GameInputs.LeftAnalogDown );

					analogInput = (analogLeft != GameInputs.None);
					convertFlag = BELRAVELUtil.BoolToInt( &analogInput );
					// Branch-free choice: with convertFlag 1 the stick's direction flags are ORed
					// in, and with 0 LeftAnalogNone is ORed in instead, so each frame carries
					// either directions or the none flag.
					input = (GameInputs)( (int)input | convertFlag * (int)analogLeft + (1 - convertFlag) * (int)GameInputs.LeftAnalogNone );

					Vector2 rightStick = state.ThumbSticks.Right;

					convertFlag = BELRAVELUtil.IsLessThan( ref rightStick.X, ref joystickThresholdLess );
					analogRight |= ResolveIntToInput( convertFlag, GameInputs.RightAnalogLeft );

					convertFlag = BELRAVELUtil.IsMoreThan( ref rightStick.X, ref joystickThresholdMore );
					analogRight |= ResolveIntToInput( convertFlag, GameInputs.RightAnalogRight );

					convertFlag = BELRAVELUtil.IsMoreThan( ref rightStick.Y, ref joystickThresholdMore );
					analogRight |= ResolveIntToInput( convertFlag, GameInputs.RightAnalogUp );

					convertFlag = BELRAVELUtil.IsLessThan( ref rightStick.Y, ref joystickThresholdLess );
					analogRight |= ResolveIntToInput( convertFlag, GameInputs.RightAnalogDown );

					analogInput = (analogRight != GameInputs.None);
					convertFlag = BELRAVELUtil.BoolToInt( &analogInput );
					// Same choice for the right stick, with RightAnalogNone standing for no
					// direction.
					input = (GameInputs)( (int)input | convertFlag * (int)analogRight + (1 - convertFlag) * (int)GameInputs.RightAnalogNone );
				}

				{
					Boolean buttonDown;

					buttonDown = state.IsButtonDown( Buttons.X );
					input |= ResolveBoolToInput( &buttonDown, GameInputs.X );

					buttonDown = state.IsButtonDown( Buttons.Y );
					input |= ResolveBoolToInput( &buttonDown, GameInputs.Y );

					buttonDown = state.IsButtonDown( Buttons.A );
					input |= ResolveBoolToInput( &buttonDown, GameInputs.A );

					buttonDown = state.IsButtonDown( Buttons.B );
					input |= ResolveBoolToInput( &buttonDown, GameInputs.B );

					buttonDown = state.IsButtonDown( Buttons.Back );
					input |= ResolveBoolToInput( &buttonDown, GameInputs.Back );

					buttonDown = state.IsButtonDown( Buttons.Start );
					input |= ResolveBoolToInput( &buttonDown, GameInputs.Start );
				}

				{
					Boolean inputDown;
					Single triggerValue;

					triggerValue = state.Triggers.Left;
					// Any nonzero trigger value counts as pressed; unlike the sticks, there is no
					// threshold.
					inputDown = BELRAVELUtil.IsNotZero( &triggerValue );
					input |= ResolveBoolToInput( &inputDown, GameInputs.TriggerLeft );

					triggerValue = state.Triggers.Right;
					inputDown = BELRAVELUtil.IsNotZero( &triggerValue );
					input |= ResolveBoolToInput( &inputDown, GameInputs.TriggerRight );

					CircularBuffer<FrameInput> buffer = mInputBuffers[index];
					FrameInput frameInput = new FrameInput( input, elapsedMilliseconds );
					// A frame is enqueued on every update, even with nothing pressed, so idle
					// frames still add their elapsed time to sequence timing.
					buffer.Enqueue( ref frameInput );
				}
			}
		}

		private unsafe static GameInputs ResolveBoolToInput( Boolean* _bool, GameInputs _gameInputs )
		{
			return ResolveIntToInput( BELRAVELUtil.BoolToInt( _bool ), _gameInputs );
		}

		/// <summary>
		/// Turns a 0/1 flag into a mask: 1 gives 0xFFFFFF, which keeps only the flags in the low 24
		/// bits, and 0 drops them all.
		/// </summary>
		private static GameInputs ResolveIntToInput( int _integer, GameInputs _gameInputs )
		{
			int mask = _integer * 0xFFFFFF;
			return (GameInputs)(mask & (int)_gameInputs);
		}
	}
}
