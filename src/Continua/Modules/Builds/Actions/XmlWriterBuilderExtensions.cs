/*
 * Writes an XML attribute, using a fallback value whenever the given value is null or empty.
 */
using System.Xml;

namespace Continua.Modules.Builds.Actions
{
    public static  class XmlWriterBuilderExtensions
    {
        public static void WriteAttributeString(this XmlWriter xmlWriter, string localName, string value, string defaultValue = "")
        {
            // The instance two-argument overload wins over this extension, so this call does not
            // recurse.
            xmlWriter.WriteAttributeString(localName, !string.IsNullOrEmpty(value) ? value : defaultValue);
        }
    }
}
