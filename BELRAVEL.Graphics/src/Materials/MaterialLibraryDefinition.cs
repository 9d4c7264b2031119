/*
 * Defines the XML shape of a material library for XmlSerializer. The root MaterialLibrary holds
 * repeated Material elements, each with Name, EffectUrl, Technique, repeated RenderPass and
 * repeated Input elements. Each Input has Name, Type and Value.
 */
using System.IO;
using System.Xml.Serialization;



namespace BELRAVEL.Graphics.Materials
{
    [XmlRoot("MaterialLibrary")]
    public sealed class MaterialLibraryDefinition
    {
        /// <summary>
        /// XmlElement on an array makes items repeat directly under the parent, without a wrapping
        /// list element. The same holds for RenderPass and Input below.
        /// </summary>
        [XmlElement("Material")]
        public MaterialDefinition[] mMaterials;



        public void SaveToXml(Stream _stream)
        {
            var serializer = new XmlSerializer(typeof(MaterialLibraryDefinition));
            serializer.Serialize(_stream, this);
        }



        public static MaterialLibraryDefinition LoadFromXml(Stream _stream)
        {
            var serializer = new XmlSerializer(typeof(MaterialLibraryDefinition));
            var libraryData = serializer.Deserialize(_stream) as MaterialLibraryDefinition;
            return libraryData;
        }
    }



    public sealed class MaterialDefinition
    {
        [XmlElement("Name")]
        public string mName;
        [XmlElement("EffectUrl")]
        public string mEffectUrl;
        [XmlElement("Technique")]
        public string mTechnique;
        [XmlElement("RenderPass")]
        public RenderPass[] mRenderPasses;
        [XmlElement("Input")]
        public MaterialInputDefinition[] mInputs;
    }



    public sealed class MaterialInputDefinition
    {
        [XmlElement("Name")]
        public string mName;
        [XmlElement("Type")]
        public MaterialInputType mType;
        /// <summary>
        /// LoadingMaterial uses this as the asset path only when Type is Texture.
        /// </summary>
        [XmlElement("Value")]
        public string mValue;
    }
}
