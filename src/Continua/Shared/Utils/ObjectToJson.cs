using Alphaleonis.Win32.Filesystem;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace Continua.Shared.Utils
{
	public static class ObjectToJson
    {
        public static string ToJson(this object obj)
        {
            //convert to json and string
            var settings = new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            var sb = new StringBuilder();
            using(var sw = new StringWriter(sb))
            {
                settings.Serialize(sw, obj);
                return sb.ToString();
            }          

        }

        /// <summary>
        /// Get T from json string.
        /// </summary>
        /// <typeparam name="T">object to return</typeparam>
        /// <param name="json">json string to use</param>
        /// <returns> T object</returns>
        public static T FromJson<T>(this string json)
        {
			if (string.IsNullOrEmpty(json))
			{
				return default(T);
			}
			var serializer = new JsonSerializer();
			using (var reader = new StringReader(json))
			{
				try
				{
					// Any parse or type error gives default(T), so invalid JSON cannot be told
					// apart from a null value.
					return (T)serializer.Deserialize(reader, typeof(T));
				}
				catch
				{
					return default(T);
				}
			}
        }

        /// <summary>
        /// Wraps around a json based file!
        /// </summary>
        /// <param name="filePath">file path to file</param>
        /// <typeparam name="T">type of object to return from def path</typeparam>
        public static T FromFile<T>(this string filePath)
        {
            if (!Alphaleonis.Win32.Filesystem.File.Exists(filePath))
            {
                return default(T);
            }

            // A missing file gives default(T) just as invalid JSON does.
            return FromJson<T>(System.IO.File.ReadAllText(filePath));
        }

        public static void ToFile<T>(string filePath, T obj)
        {
            string json = ToJson(obj);
            Alphaleonis.Win32.Filesystem.File.WriteAllText(filePath, json);
        }
    }
}
