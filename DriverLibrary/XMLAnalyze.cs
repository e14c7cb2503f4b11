using System.Xml;

namespace DriverLibrary
{
    /// <summary>
    /// XML reading helpers.
    /// </summary>
    public static class XMLAnalyze
    {
        /// <summary>
        /// The first child element of <paramref name="parent"/> named <paramref name="name"/>, or null.
        /// </summary>
        public static XmlElement GetXmlElement(XmlNode parent, string name)
        {
            return parent[name];
        }
    }
}
