/*
 * A free camera driven either by buffered pad inputs from InputManager or by mouse drags and the
 * scroll wheel. A delegate holds the active handler, SetInputType swaps it, and Update calls it,
 * doing nothing when it is null. The projection is fixed at construction.
 */
using System;
using BELRAVEL.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BELRAVEL.Framework.Graphics
{
    public sealed class InputCamera : SceneCamera
    {
        private const float FarClipZ = 100.0f;

        private Matrix mProjectionMatrix;

        private Vector3 mPosition;
        private Quaternion mOrientation;

        private delegate void UpdateFunction(ref float _deltaTime);

        /// <summary>
        /// Null, set through CameraInput.None, leaves the camera still.
        /// </summary>
        private UpdateFunction mUpdateFunction;

        /// <summary>
        /// Vector2.Zero means there is no previous sample, so the first frame of a drag produces no
        /// movement.
        /// </summary>
        private Vector2 mLastMousePos;
        /// <summary>
        /// Zero stands for no previous wheel reading, so the first mouse frame does not dolly.
        /// </summary>
        private int mLastScrollWheelValue;

        public InputCamera(ref Vector3 _position, ref Quaternion _orientation)
        {
            mPosition = _position;
            mOrientation = _orientation;

            // make the projection matrix
            float aspectRatio = (float) GraphicsDeviceManager.DefaultBackBufferWidth /
                                (float) GraphicsDeviceManager.DefaultBackBufferHeight;

            mProjectionMatrix =
                Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(50.0f), aspectRatio, 1.0f, FarClipZ);
            mUpdateFunction = GameInputUpdate; // default input function
        }

        /// <summary>
        /// Switching to Mouse clears the stored mouse and wheel values so stale readings cause no
        /// jump. Values not listed in the switch leave the handler unchanged.
        /// </summary>
        public void SetInputType(CameraInput _cameraInput)
        {
            switch (_cameraInput)
            {
                case CameraInput.GamePad:
                    mUpdateFunction = GameInputUpdate;
                    break;
                case CameraInput.Mouse:
                    mUpdateFunction = MouseGestureUpdate;
                    mLastMousePos = Vector2.Zero;
                    mLastScrollWheelValue = 0;
                    break;
                case CameraInput.None:
                    mUpdateFunction = null;
                    break;
                default:
                    break;
            }
        }

        public override void GetOrientation(out Quaternion _orientation)
        {
            _orientation = mOrientation;
        }

        public override void GetProjectionMatrix(out Matrix _matrix)
        {
            _matrix = mProjectionMatrix;
        }

        public override void GetPosition(out Vector3 _position)
        {
            _position = mPosition;
        }

        public override void GetFarClipZ(out float _farClipZ)
        {
            _farClipZ = FarClipZ;
        }

        /// <summary>
        /// The mouse handler ignores _deltaTime, so mouse motion is per pixel rather than per unit
        /// of time.
        /// </summary>
        public void Update(ref float _deltaTime)
        {
            if (mUpdateFunction != null)
                mUpdateFunction(ref _deltaTime);
        }

        /// <summary>
        /// Only position and orientation change. The handler and the stored mouse readings are
        /// kept.
        /// </summary>
        public void Reset(ref Vector3 _position, ref Quaternion _orientation)
        {
            mPosition = _position;
            mOrientation = _orientation;
        }

        private void MouseGestureUpdate(ref float _deltaTime)
        {
            // get the camera orientation matrix
            Matrix orientationMatrix;
            Matrix.CreateFromQuaternion(ref mOrientation, out orientationMatrix);

            // get the mouse walking value
            MouseState mouseState = Mouse.GetState();
            // Dragging works only while the left button is held.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                Vector2 windowSize = Singleton<BELRAVEL.Graphics.SceneRendererManager>.GetInstance().mFinalViewportSize;

                Vector2 newMousePos = new Vector2(mouseState.X, mouseState.Y);
                Vector2 walkInputs;
                // A delta is taken only with a previous sample and a cursor strictly inside the
                // final viewport size. Moving from (100, 100) to (110, 95) gives (10, -5).
                if (mLastMousePos != Vector2.Zero &&
                    newMousePos.X > 0.0f && newMousePos.X < windowSize.X &&
                    newMousePos.Y > 0.0f && newMousePos.Y < windowSize.Y)
                {
                    Vector2.Subtract(ref newMousePos, ref mLastMousePos, out walkInputs);
                }
                else
                {
                    walkInputs = Vector2.Zero;
                }

                KeyboardState keyState = Singleton<InputManager>.GetInstance().mKeyboardState;
                // With Alt held, the larger input axis picks the orbit: (10, -5) turns 0.01 rad
                // about the camera's up axis, and a tie uses the vertical axis about right.
                if (keyState.IsKeyDown(Keys.LeftAlt))
                {
                    float orbitAngle;
                    Vector3 rotationAxis;
                    if (Math.Abs(walkInputs.X) > Math.Abs(walkInputs.Y))
                    {
                        orbitAngle = walkInputs.X * 0.001f;
                        rotationAxis = orientationMatrix.Up;
                    }
                    else
                    {
                        orbitAngle = walkInputs.Y * 0.001f;
                        rotationAxis = orientationMatrix.Right;
                    }

                    Quaternion orbitRotation;
                    Quaternion.CreateFromAxisAngle(ref rotationAxis, orbitAngle, out orbitRotation);
                    Vector3 forward = orientationMatrix.Forward;
                    Vector3 axisOffset;
                    // The pivot is 25 units ahead along Forward, and axisOffset runs from the
                    // pivot back to the camera. Subtracting it finds the pivot, the rotated offset
                    // is added back, and the same rotation is applied to the orientation so the
                    // camera keeps facing the pivot.
                    Vector3.Multiply(ref forward, -25.0f, out axisOffset);
                    Vector3 axisRotationTransform;
                    Vector3.Transform(ref axisOffset, ref orbitRotation, out axisRotationTransform);
                    Vector3 centredCameraPos;
                    Vector3.Subtract(ref mPosition, ref axisOffset, out centredCameraPos);
                    Vector3.Add(ref centredCameraPos, ref axisRotationTransform, out mPosition);
                    Quaternion.Concatenate(ref mOrientation, ref orbitRotation, out mOrientation);
                }
                else if (keyState.IsKeyDown(Keys.LeftShift))
                {
                    // Pans in the camera plane at 0.04 units per pixel. A delta of (10, -5) moves
                    // -0.2 along up and -0.4 along right, so dragging right moves the camera left.
                    Vector3 up = orientationMatrix.Up;
                    Vector3 right = orientationMatrix.Right;
                    Vector3 distance = Vector3.Zero;
                    Vector3.Multiply(ref up, walkInputs.Y * 0.04f, out distance);
                    Vector3.Add(ref mPosition, ref distance, out mPosition);
                    Vector3.Multiply(ref right, -walkInputs.X * 0.04f, out distance);
                    Vector3.Add(ref mPosition, ref distance, out mPosition);
                }

                // Stored even with no modifier held, so each frame's delta is relative to the
                // previous frame.
                mLastMousePos = newMousePos;
            }
            else
            {
                if (mLastScrollWheelValue != 0)
                {
                    // Dollies along Forward by 0.008 per wheel unit, so a standard notch of 120
                    // moves 0.96 units.
                    float dollyDistance = 0.008f * ((float) mouseState.ScrollWheelValue - (float) mLastScrollWheelValue);
                    Vector3 forward = orientationMatrix.Forward;
                    Vector3 offset;
                    Vector3.Multiply(ref forward, dollyDistance, out offset);
                    Vector3.Add(ref mPosition, ref offset, out mPosition);
                }

                // Releasing the button clears the sample, so the next press starts a new drag.
                mLastMousePos = Vector2.Zero;
            }

            // Updated every call, pressed or not, so wheel use during a drag is not applied later
            // as a dolly.
            mLastScrollWheelValue = mouseState.ScrollWheelValue;
        }

        /// <summary>
        /// Speeds scale with _deltaTime: at 16, a walk step is 0.48 units and a turn step is 0.016
        /// rad.
        /// </summary>
        private void GameInputUpdate(ref float _deltaTime)
        {
            // get the camera orientation matrix
            float walkSpeed = 0.03f * _deltaTime;
            float orientationSpeed = 0.001f * _deltaTime;

            Matrix orientationMatrix;
            Matrix.CreateFromQuaternion(ref mOrientation, out orientationMatrix);

            InputManager inputManager = Singleton<InputManager>.GetInstance();

            // Yaw about the camera's own up axis. If both left and right are buffered, left wins.
            if (inputManager.IsInBuffer(GameInputs.RightAnalogLeft))
            {
                Vector3 up = orientationMatrix.Up;
                Quaternion rotateAround;
                Quaternion.CreateFromAxisAngle(ref up, orientationSpeed, out rotateAround);
                Quaternion.Concatenate(ref mOrientation, ref rotateAround, out mOrientation);
            }
            else if (inputManager.IsInBuffer(GameInputs.RightAnalogRight))
            {
                Vector3 up = orientationMatrix.Up;
                Quaternion rotateAround;
                Quaternion.CreateFromAxisAngle(ref up, -orientationSpeed, out rotateAround);
                Quaternion.Concatenate(ref mOrientation, ref rotateAround, out mOrientation);
            }

            // Pitch about the camera's right axis. If both down and up are buffered, down wins.
            if (inputManager.IsInBuffer(GameInputs.RightAnalogDown))
            {
                Vector3 right = orientationMatrix.Right;
                Quaternion rotateAround;
                Quaternion.CreateFromAxisAngle(ref right, -orientationSpeed, out rotateAround);
                Quaternion.Concatenate(ref mOrientation, ref rotateAround, out mOrientation);
            }
            else if (inputManager.IsInBuffer(GameInputs.RightAnalogUp))
            {
                Vector3 right = orientationMatrix.Right;
                Quaternion rotateAround;
                Quaternion.CreateFromAxisAngle(ref right, orientationSpeed, out rotateAround);
                Quaternion.Concatenate(ref mOrientation, ref rotateAround, out mOrientation);
            }

            // Moves along the camera's forward vector. If both up and down are buffered, up wins.
            if (inputManager.IsInBuffer(GameInputs.LeftAnalogUp))
            {
                Vector3 forward = orientationMatrix.Forward;
                Vector3 offset;
                Vector3.Multiply(ref forward, walkSpeed, out offset);
                Vector3.Add(ref mPosition, ref offset, out mPosition);
            }
            else if (inputManager.IsInBuffer(GameInputs.LeftAnalogDown))
            {
                Vector3 forward = orientationMatrix.Forward;
                Vector3 offset;
                Vector3.Multiply(ref forward, -walkSpeed, out offset);
                Vector3.Add(ref mPosition, ref offset, out mPosition);
            }
        }
    }
}
