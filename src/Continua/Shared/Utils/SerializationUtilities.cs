/*
 * Turns objects into indented XML with a declaration, and back again, through
 * DataContractSerializer, with extra known types passed as the trailing params array. The string
 * overloads only wrap the stream overloads: they write into or fill a MemoryStream, rewind it and
 * pass it on.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Continua.Shared.Utils
{
    public static class SerializationUtilities
    {
        /// <summary>
        /// The root contract is typeof(T), so serializing a derived instance needs its type listed
        /// in types.
        /// </summary>
        public static string SerializeAsXml<T>(T instance, params Type[] types) where T : class
        {
            using (var stream = new MemoryStream())
            {
                SerializeAsXml(stream, instance, types);

                // Writing left the position at the end, so reading without this rewind would
                // return an empty string.
                stream.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static void SerializeAsXml<T>(Stream stream, T instance, params Type[] types) where T : class
        {
            var serializer = new DataContractSerializer(typeof(T), types);

            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false
            };

            // Disposing the XmlWriter leaves the caller's stream open, since CloseOutput defaults
            // to false; this lets the string overloads rewind the stream and read it afterwards.
            using (var writer = XmlWriter.Create(stream, settings))
            {
                serializer.WriteObject(writer, instance);

                writer.Flush();
            }
        }

        public static string SerializeAsXml(object instance, params Type[] types)
        {
            using (var stream = new MemoryStream())
            {
                SerializeAsXml(stream, instance, types);

                stream.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static void SerializeAsXml(Stream stream, object instance, params Type[] types)
        {
            // Unlike the generic overload, the root contract comes from the runtime type of
            // instance, so a null instance throws here.
            var serializer = new DataContractSerializer(instance.GetType(), types);

            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false
            };

            using (var writer = XmlWriter.Create(stream, settings))
            {
                serializer.WriteObject(writer, instance);

                writer.Flush();
            }
        }

        public static T DeserializeFromXml<T>(Stream stream, params Type[] types) where T : class
        {
            var serializer = new DataContractSerializer(typeof(T), types);

            using (var reader = XmlReader.Create(stream))
            {
                // as T yields null instead of throwing when the object read is not a T.
                return serializer.ReadObject(reader) as T;
            }
        }

        public static T DeserializeFromXml<T>(string xml, params Type[] types) where T : class
        {
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(xml);
                // StreamWriter buffers its output; without Flush the stream would still be empty
                // when the reader starts.
                writer.Flush();
                stream.Seek(0, SeekOrigin.Begin);

                return DeserializeFromXml<T>(stream, types);
            }
        }

        public static object DeserializeFromXml(Type type, Stream stream, params Type[] types)
        {
            var serializer = new DataContractSerializer(type, types);

            using (var reader = XmlReader.Create(stream))
            {
                return serializer.ReadObject(reader);
            }
        }

        public static object DeserializeFromXml(Type type, string xml, params Type[] types)
        {
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(xml);
                writer.Flush();
                stream.Seek(0, SeekOrigin.Begin);

                return DeserializeFromXml(type, stream, types);
            }
        }
    }
}
