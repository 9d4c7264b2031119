using System;

namespace BELRAVEL.Framework.Graphics
{
    // Flags determining how a model gets rendered.
    [Flags]
    public enum RenderOptions : byte
    {
        /// <summary>
        /// Flags may be combined; Visible with CastShadow is 3.
        /// </summary>
        None = 0,
        Visible = (1 << 0),
        CastShadow = (1 << 1),
    }
}
