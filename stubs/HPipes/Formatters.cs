// Stand-in for H.Formatters (not served on NuGet here): the JSON message formatter the pipe client
// is given, on the framework's DataContractJsonSerializer (UTF-8 JSON).
using System.IO;
using System.Runtime.Serialization.Json;

namespace H.Formatters
{
    public interface IFormatter
    {
        byte[] Serialize(object obj);

        T Deserialize<T>(byte[] bytes);
    }

    public class SystemTextJsonFormatter : IFormatter
    {
        public byte[] Serialize(object obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(obj.GetType()).WriteObject(stream, obj);
                return stream.ToArray();
            }
        }

        public T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
