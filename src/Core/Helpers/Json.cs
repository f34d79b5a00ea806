using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Silverlight_renroto.Core.Helpers
{
    /// <summary>JSON of [DataContract] types, as the API sends them and as the app stores them in its folder.</summary>
    public static class Json
    {
        public static T Read<T>(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return default(T);
            }
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static string Write(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>The stored object, or default when the file is missing or unreadable.</summary>
        public static T Load<T>(string path)
        {
            try
            {
                return File.Exists(path) ? Read<T>(File.ReadAllText(path)) : default(T);
            }
            catch (System.Exception)
            {
                return default(T);
            }
        }

        public static void Save(string path, object value)
        {
            File.WriteAllText(path, Write(value));
        }
    }
}
