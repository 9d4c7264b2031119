/*
 * Deserializes the level library XML, with one LevelInfo entry per LevelInfo element under the
 * LevelLibrary root.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Game
{
    /// <summary>
    /// Every level of the game, read from Game.Content\Worlds\LevelLibrary.xml.
    /// </summary>
    [XmlRoot("LevelLibrary")]
    public sealed class LevelLibrary
    {
        [XmlElement("LevelInfo")]
        public List<LevelInfo> mLevelInfo = new List<LevelInfo>();

        public static LevelLibrary LoadFromXml(Stream _stream)
        {
            var serializer = new XmlSerializer(typeof(LevelLibrary));
            // Deserialize throws on malformed XML, and as yields null if the root does not
            // deserialize to a LevelLibrary.
            return serializer.Deserialize(_stream) as LevelLibrary;
        }
    }
}
