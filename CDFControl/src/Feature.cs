using System.Xml;

namespace CDFControl
{
    /// <summary>
    /// One Feature element of the configuration file.
    /// </summary>
    public class Feature
    {
        public string name;
        public string level;

        public Feature(XmlNode node)
        {
            name = node.Attributes["name"].Value;
            XmlAttribute levelAttribute = node.Attributes["level"];
            level = (levelAttribute == null) ? null : levelAttribute.Value;
        }
    }
}
