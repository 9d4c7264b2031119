using System.Xml.Serialization;

namespace BELRAVEL.Framework.Graphics
{
    // Graphics scene parameters.
    public struct GraphicsSceneParams
    {
        [XmlElement("MaxStaticModels")]
        //! Maximum number of static models that can be simulated at one time.
        public ushort mMaxStaticModels;
        [XmlElement("MaxDynamicModels")]
        //! Maximum number of dynamic models that can be simulated at one time.
        public ushort mMaxDynamicModels;
        [XmlElement("MaxAnimations")]
        //! Maximum number of animations that can be added.
        public ushort mMaxAnimations;
        [XmlElement("MaxDirectionalLights")]
        //! Maximum number of directional lights.
        public ushort mMaxDirectionalLights;
        /// <summary>
        /// Counts are ushort, so each limit is at most 65535.
        /// </summary>
        [XmlElement("MaxRenderedModels")]
        //! Maximum number of models that can be rendered at once (must be less than either dynamic or static object counts).
        public ushort mMaxRenderedModels;
        [XmlElement("MaxRenderedAnimations")]
        //! Maximum number of animations that can be rendered at once (must be less than max animations).
        public ushort mMaxRenderedAnimations;
        [XmlElement("MaxCasterModels")]
        //! Maximum number of models that cast shadows at one time.
        public ushort mMaxCasterModels;
    }
}
