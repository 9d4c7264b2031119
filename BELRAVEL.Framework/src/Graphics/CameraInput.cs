namespace BELRAVEL.Framework.Graphics
{
    //! Input types for camera.
    public enum CameraInput : byte
    {
        /// <summary>
        /// No camera input.
        /// </summary>
        None = 0,
        GamePad,
        Mouse,
    }
}
