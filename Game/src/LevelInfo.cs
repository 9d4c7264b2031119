using System.Xml.Serialization;

namespace Game
{
    /// <summary>
    /// One entry of the level library: the worlds a level loads, its goal, its place in the hub and
    /// the sizes of its managers' pools.
    /// </summary>
    public sealed class LevelInfo
    {
        [XmlElement("Name")]
        public string mName;
        [XmlElement("Processor")]
        public string mProcessor;
        [XmlElement("WorldUrl")]
        public string mWorldUrl;
        [XmlElement("BackgroundWorldUrl")]
        public string mBackgroundWorldUrl;
        [XmlElement("GhostInputUrl")]
        public string mGhostInputUrl;
        [XmlElement("SoundCue")]
        public string mSoundCue;
        [XmlElement("Type")]
        public LevelType mType;
        [XmlElement("LevelIndex")]
        public byte mLevelIndex;
        [XmlElement("GroupIndex")]
        public byte mGroupIndex;
        [XmlElement("TrinketRequirement")]
        public byte mTrinketRequirement;
        [XmlElement("NPCCount")]
        public ushort mNPCCount;
        [XmlElement("PropCount")]
        public ushort mPropCount;
        [XmlElement("MaxProjectiles")]
        public ushort mMaxProjectiles;
    }
}
