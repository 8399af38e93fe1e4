// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// The passport of a document or project package (DocInfo.xml).
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    [XmlRoot(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class DocumentInfo : IExportInfo
    {
        public DocumentInfo()
        {
            Header = new MessageHeader();
            DocumentList = new DocumentList();
            TaskList = new TaskList();
        }

        public MessageHeader Header { get; set; }
        public DocumentList DocumentList { get; set; }
        public TaskList TaskList { get; set; }
        public Subscriptions Subscriptions { get; set; }

        public List<ResourceInfo> GetResourceList() => Header.ResourceList.Resource;
        public List<Document> GetDocumentList() => DocumentList.Document;
        public List<Task> GetTaskList() => TaskList.Task;
        public Sender GetSender() => Header.Sender;
    }

    /// <summary>
    /// The passport of a notification package (Report.xml).
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    [XmlRoot(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ReportInfo
    {
        public ReportInfo()
        {
            Header = new MessageHeader();
            DocumentList = new DocumentList();
            TaskList = new TaskList();
            Notification = new Notification();
        }

        public MessageHeader Header { get; set; }
        public DocumentList DocumentList { get; set; }
        public TaskList TaskList { get; set; }
        public Notification Notification { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class DocumentList
    {
        public DocumentList()
        {
            Document = new List<Document>();
        }

        [XmlElement]
        public List<Document> Document { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class TaskList
    {
        public TaskList()
        {
            Task = new List<Task>();
        }

        [XmlElement]
        public List<Task> Task { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ResourceList
    {
        public ResourceList()
        {
            Resource = new List<ResourceInfo>();
        }

        [XmlElement]
        public List<ResourceInfo> Resource { get; set; }
    }

    /// <summary>
    /// One file of the package; UID 0 is the passport file itself.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ResourceInfo
    {
        [XmlAttribute]
        public int UID { get; set; }

        [XmlAttribute]
        public string UniqueName { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class MessageHeader
    {
        public MessageHeader()
        {
            ResourceList = new ResourceList();
        }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public DateTime Time { get; set; }

        [XmlAttribute]
        public DocumentMessageType MessageType { get; set; }

        [XmlAttribute]
        public string MessageID { get; set; }

        [XmlAttribute]
        public string ReturnID { get; set; }

        [XmlAttribute]
        public int ResourceID { get; set; }

        public Sender Sender { get; set; }
        public Recipient Recipient { get; set; }
        public ResourceList ResourceList { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Sender
    {
        public Contact Contact { get; set; }
        public EDMS EDMS { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Recipient
    {
        public Recipient()
        {
            Contact = new List<Contact>();
        }

        [XmlElement]
        public List<Contact> Contact { get; set; }
        public EDMS EDMS { get; set; }
    }
}
