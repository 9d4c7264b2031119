using System;
using Microsoft.Xna.Framework.Graphics;

namespace BELRAVEL
{
    public enum ProfileThreadType
    {
        LoadingThread,
        GameUpdateThread,
        GameUpdateCoworkerThread,
        RenderThread,
    }

    /// <summary>
    /// Marks a profiled section for the length of a using block. Nothing is recorded or drawn, so
    /// a tag costs nothing.
    /// </summary>
    public struct ProfileTag : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class Profiler : IDisposable
    {
        public Profiler( GraphicsDevice _graphicsDevice )
        {
        }

        public ProfileTag OpenTag( String _name )
        {
            return new ProfileTag();
        }

        public ProfileTag OpenTag( ProfileThreadType _threadType, String _name )
        {
            return new ProfileTag();
        }

        public void Dispose()
        {
        }
    }
}
