/*
 * Writes an attribute on an XmlWriter, using defaultValue when the given value is null or empty;
 * the attribute is always written.
 */
using System.Xml;

namespace Continua.Shared.Extensions
{
    public static class XmlWriterBuilderExtensions
    {
        public static void WriteAttributeString(this XmlWriter xmlWriter, string localName, string value, string defaultValue)
        {
            xmlWriter.WriteAttributeString(localName, !string.IsNullOrEmpty(value) ? value : defaultValue);
        }
    }
}
