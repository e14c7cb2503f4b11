using System.Xml;

namespace DriverLibrary
{
    /// <summary>
    /// Reads settings from XML nodes.
    /// </summary>
    public static class XMLHelper
    {
        /// <summary>
        /// The trimmed value of the node's attribute, or defaultValue when the node or the attribute is missing.
        /// </summary>
        public static string GetValue(XmlNode node, string key, string defaultValue)
        {
            XmlAttribute attribute = node?.Attributes?[key];
            return attribute == null ? defaultValue : attribute.Value.Trim();
        }
    }
}
