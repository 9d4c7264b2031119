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
        // Names the game code uses for the options above.
        Disabled = None,
        Invisible = None,
        SkippedRender = None,
        Full = Visible | CastShadow,
        Default = Visible | CastShadow,
        InstancedModel = Visible | CastShadow,
        ColorGrid = Visible,
        ColorOverlay = CastShadow,
        Render = Visible,
        RenderToOpaqueRenderer = Visible,
        Translucent = Visible,
        TransparentModel = Visible,
        DiscardMaterialPass = Visible,
        NoFrustumCulling = Visible,
        DependsOnBoundingVolume = Visible,
    }
}
