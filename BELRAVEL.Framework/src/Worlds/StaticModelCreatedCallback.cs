using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using BELRAVEL.Dynamics;
using BELRAVEL.Graphics.Materials;

namespace BELRAVEL.Framework.Worlds
{
    /// <summary>
    /// Callback method that is called when a StaticModelDefinition has been constructed.
    /// This callback can be assigned to, allowing clients of the framework to receive StaticModelDefinitions
    /// when they have finished being parsed.
    /// </summary>
    public delegate void StaticModelCreatedCallback(StaticModelDefinition _definition);
}
