/*
 * Converts objects to and from JSON text with DataContractJsonSerializer. Both directions pass
 * through an in-memory stream, because the serializer works on streams rather than strings.
 */
using System.Runtime.Serialization.Json;

namespace NativeDsqSignatureApp
{
    public static class JSON
    {
        public static string Serialize<T>(T obj)
        {
            string retVal = string.Empty;

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(ms, obj);

                // Rewinds after writing; without it the reader would start at the end of the
                // stream and return an empty string.
                ms.Position = 0;
                var sr = new StreamReader(ms);

                retVal = sr.ReadToEnd();
            }

            return retVal;
        }

        public static T Deserialize<T>(string json)
        {
            T deserializedObject = default;

            using (var mStream = new MemoryStream())
            {
                var deserializer = new DataContractJsonSerializer(typeof(T));
                var writer = new StreamWriter(mStream);

                writer.Write(json);
                // Flushes buffered text into the stream before it is rewound; otherwise the
                // deserializer could see an empty or truncated document.
                writer.Flush();

                mStream.Position = 0;

                deserializedObject = (T)deserializer.ReadObject(mStream);
            }

            return deserializedObject;
        }
    }
}
