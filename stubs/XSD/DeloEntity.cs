// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// Base of the exchange entities: UID is the global identifier, LID the sender's local key.
    /// </summary>
    [Serializable]
    public abstract class DeloEntity
    {
        [XmlAttribute]
        public string UID { get; set; }

        [XmlAttribute]
        public string LID { get; set; }
    }

    /// <summary>
    /// A package that lists its own resources, documents and tasks; ExportBuilder appends to the
    /// returned lists, so they are the live lists of the package.
    /// </summary>
    public interface IExportInfo
    {
        List<ResourceInfo> GetResourceList();
        List<Document> GetDocumentList();
        List<Task> GetTaskList();
        Sender GetSender();
    }
}
