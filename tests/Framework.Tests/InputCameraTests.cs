/*
 * Moves cameras without a scene. The first test attaches an SDL virtual joystick on the game
 * thread and updates an InputCamera each frame until it moves, reading the pad through the game's
 * input. The second checks that follow and shake cameras give a zero position and a unit
 * orientation before any target is set or any shake has started.
 */
using System;
using System.Runtime.InteropServices;
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;
using Xunit;

namespace Framework.Tests
{
	[Collection( "Game" )]
	public class InputCameraTests
	{
		private const string Sdl = "libSDL2-2.0.so.0";
		[DllImport( Sdl )] private static extern int SDL_JoystickAttachVirtual( int _type, int _axes, int _buttons, int _hats );
		[DllImport( Sdl )] private static extern int SDL_JoystickDetachVirtual( int _index );
		[DllImport( Sdl )] private static extern IntPtr SDL_JoystickOpen( int _index );
		[DllImport( Sdl )] private static extern void SDL_JoystickClose( IntPtr _joystick );
		[DllImport( Sdl )] private static extern int SDL_JoystickSetVirtualAxis( IntPtr _joystick, int _axis, short _value );

		private readonly GameHost mHost;

		public InputCameraTests( GameHost _host ) { mHost = _host; }

		[Fact]
		public void PadLeftStickUpWalksTheCameraForward()
		{
			Vector3 position = Vector3.Zero;
			Quaternion orientation = Quaternion.Identity;
			InputCamera camera = new InputCamera( ref position, ref orientation );
			int padIndex = -1;
			IntPtr pad = IntPtr.Zero;
			int frames = 0;
			// A virtual SDL game controller as pad 0, left stick held up; the game's InputManager reads it each frame.
			mHost.RunUntil( () =>
			{
				if( pad == IntPtr.Zero )
				{
					padIndex = SDL_JoystickAttachVirtual( 1, 6, 21, 0 );
					pad = SDL_JoystickOpen( padIndex );
					// Axis 1 is pushed fully negative, which SDL counts as up.
					SDL_JoystickSetVirtualAxis( pad, 1, short.MinValue );
				}
				float deltaTime = 16;
				camera.Update( ref deltaTime );
				camera.GetPosition( out position );
				// Stops at the first movement or after 300 frames. The pad is closed and detached
				// in the same step, so no later test sees it.
				if( position != Vector3.Zero || ++frames == 300 )
				{
					SDL_JoystickClose( pad );
					SDL_JoystickDetachVirtual( padIndex );
					return true;
				}
				return false;
			} );
			// Forward is toward -Z, with no sideways drift and no turn.
			Assert.True( position.Z < 0 );
			Assert.Equal( 0, position.X );
			camera.GetOrientation( out orientation );
			Assert.Equal( Quaternion.Identity, orientation );
		}

		[Fact]
		public void FollowAndShakeCamerasStayWholeBeforeAnySnapOrShake()
		{
			FollowXCamera follow = new FollowXCamera();
			ShakeCamera shake = new ShakeCamera( follow );
			// A zero time step.
			float deltaTime = 0;
			shake.Update( ref deltaTime );
			Vector3 position;
			shake.GetPosition( out position );
			Assert.Equal( Vector3.Zero, position );

			deltaTime = 16;
			follow.Update( ref deltaTime );
			Quaternion orientation;
			follow.GetOrientation( out orientation );
			// The orientation has unit length, so it is a valid rotation.
			Assert.Equal( 1.0f, orientation.Length(), 4 );
		}
	}
}
