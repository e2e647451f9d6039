/*
 * Converts DataContract types to and from UTF-8 XML text with DataContractSerializer.
 * ServerManagerState uses FromXml to read the saved server manager state.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace ValralioNet
{
    public static class XmlSerialization
    {
        public static string ToXml<T>(T value)
        {
            using var stream = new MemoryStream();
            new DataContractSerializer(typeof(T)).WriteObject(stream, value);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Null for empty or invalid XML.
        /// </summary>
        public static T FromXml<T>(this string xml) where T : class
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
                return new DataContractSerializer(typeof(T)).ReadObject(stream) as T;
            }
            catch (System.Exception ex) when (ex is SerializationException || ex is XmlException)
            {
                // Only serialization and XML errors are logged and turned into null; any other
                // exception still reaches the caller.
                ValralioTrace.Warning("[{0}] - {1} reading {2}: {3}", nameof(XmlSerialization), ex.GetInnerExceptionChainText(), typeof(T).Name, ex.Message);
                return null;
            }
        }
    }
}
