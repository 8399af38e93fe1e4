// Stand-in for the host program's exchange-format library (Briraria.Delo.Utils.XmlValidator).
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Briraria.Delo.Utils
{
    /// <summary>
    /// Validates an XML text against the schemas added as (target namespace, schema text) pairs.
    /// A root element no schema declares is an error; below it, content the schemas leave open
    /// (xs:anyType, lax wildcards) is checked only where a declaration exists.
    /// </summary>
    public class XmlValidator
    {
        private readonly List<string> _errors = new List<string>();

        public List<KeyValuePair<string, string>> Schemas { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The errors of the last Validate, one per line with its line and position.
        /// </summary>
        public string ErrorsText => string.Join("\n", _errors);

        public bool Validate(string xml)
        {
            _errors.Clear();
            var schemaSet = new XmlSchemaSet();
            foreach (var schema in Schemas)
            {
                using (var reader = XmlReader.Create(new StringReader(schema.Value)))
                    schemaSet.Add(schema.Key, reader);
            }
            schemaSet.Compile();

            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                Schemas = schemaSet,
            };
            settings.ValidationEventHandler += (sender, e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                    _errors.Add(string.Format("({0},{1}): {2}", e.Exception.LineNumber, e.Exception.LinePosition, e.Message));
            };
            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml ?? string.Empty), settings))
                {
                    var root = true;
                    while (reader.Read())
                    {
                        if (root && reader.NodeType == XmlNodeType.Element)
                        {
                            root = false;
                            if (reader.SchemaInfo?.SchemaElement == null)
                            {
                                var info = (IXmlLineInfo)reader;
                                _errors.Add(string.Format("({0},{1}): The element '{2}' is not declared.", info.LineNumber, info.LinePosition,
                                    new XmlQualifiedName(reader.LocalName, reader.NamespaceURI)));
                            }
                        }
                    }
                }
            }
            catch (XmlException ex)
            {
                _errors.Add(string.Format("({0},{1}): {2}", ex.LineNumber, ex.LinePosition, ex.Message));
            }
            return _errors.Count == 0;
        }
    }
}
