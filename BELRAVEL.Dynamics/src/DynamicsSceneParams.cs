/*
 * Holds three scene capacity limits that XmlSerializer reads and writes as XML elements.
 */
namespace BELRAVEL.Dynamics
{
    using System.Xml.Serialization;

		public struct DynamicsSceneParams
		{
            /// <summary>
            /// Element names drop the m prefix; ushort limits each value to 0–65535.
            /// </summary>
            [XmlElement("MaxDynamicObjects")]
		    public ushort mMaxDynamicObjects;
            [XmlElement("MaxCollidableObjects")]
		    public ushort mMaxCollidableObjects;
            [XmlElement("MaxCollidableAttachments")]
		    public ushort mMaxCollidableAttachments;
		};
}
