/*
 * Holds the start-up display and renderer settings as public fields mapped to XML element names
 * for XmlSerializer. ReadSettings builds an instance from constant values.
 */
using System.Xml.Serialization;

namespace BELRAVEL.Framework
{
    [XmlRoot("BELRAVELSettings")]
    public class BELRAVELSettings
    {
        [XmlElement("BackBufferWidth")]
        public int mBackBufferWidth;

        [XmlElement("BackBufferHeight")]
        public int mBackBufferHeight;

        [XmlElement("WorkBufferWidth")]
        public int mWorkBufferWidth;

        [XmlElement("WorkBufferHeight")]
        public int mWorkBufferHeight;

        [XmlElement("LightMapSize")]
        public int mLightMapSize;

        [XmlElement("EnableVsync")]
        public bool mEnableVsync;

        /// <summary>
        /// Returns a 1280x720 back buffer with vsync on, a 1224x688 work buffer and a light map
        /// size of 1024. The XML mapping plays no part here.
        /// </summary>
        public static BELRAVELSettings ReadSettings()
        {
            return new BELRAVELSettings
                {
                    mEnableVsync = true,
                    mBackBufferWidth = 1280,
                    mBackBufferHeight = 720,
                    mWorkBufferWidth = 1224,
                    mWorkBufferHeight = 688,
                    mLightMapSize = 1024
                };
        }
    }
}
