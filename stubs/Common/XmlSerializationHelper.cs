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
    }
}
