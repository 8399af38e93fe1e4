// Stand-in for the host program's platform API: XML serialisation helpers.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Briraria.Delo.Common
{
    public static class XmlSerializationHelper
    {
        sealed class EncodedWriter : StringWriter
        {
            readonly Encoding _encoding;
            public EncodedWriter(Encoding encoding) { _encoding = encoding; }
            public override Encoding Encoding => _encoding;
        }

        public static string SerializeToXml(this object obj, Encoding encoding = null) =>
            SerializeToXml(obj, new XmlSerializer(obj.GetType()), encoding);

        public static string SerializeToXml(this object obj, XmlSerializer serializer, Encoding encoding = null)
        {
            using (var writer = new EncodedWriter(encoding ?? Encoding.UTF8))
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T DeserializeFromXml<T>(this string xml) =>
            (T)DeserializeFromXml(xml, new XmlSerializer(typeof(T)));

        public static object DeserializeFromXml(this string xml, XmlSerializer serializer)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
                return serializer.Deserialize(reader);
        }

        /// <summary>Writes the object to a file (created or replaced), UTF-8, indented.</summary>
        public static void SerializeToFile(object obj, string path, XmlSerializer serializer = null)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                SerializeToStream(obj, stream, null, null, serializer);
        }

        /// <summary>Writes the object to the stream; a null encoding is UTF-8, null namespaces are
        /// the serializer's own, a null serializer is one for the object's type.</summary>
        public static void SerializeToStream(object obj, Stream stream, Encoding encoding, XmlSerializerNamespaces namespaces, XmlSerializer serializer)
        {
            serializer = serializer ?? new XmlSerializer(obj.GetType());
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding ?? Encoding.UTF8, Indent = true, CloseOutput = false }))
            {
                if (namespaces == null) serializer.Serialize(writer, obj);
                else serializer.Serialize(writer, obj, namespaces);
            }
        }

        public static T DeserializeFromFile<T>(string path, XmlSerializer serializer = null)
        {
            using (var stream = File.OpenRead(path))
                return DeserializeFromStream<T>(stream, serializer);
        }

        public static T DeserializeFromStream<T>(Stream stream, XmlSerializer serializer = null)
        {
            using (var reader = XmlReader.Create(stream))
                return (T)(serializer ?? new XmlSerializer(typeof(T))).Deserialize(reader);
        }
    }
}
