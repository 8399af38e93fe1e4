// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD.Email).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD.Email
{
    /// <summary>
    /// The passport of an e-mail message (passport.xml), valid against EmailSchema.Passport.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    [XmlRoot("Passport", Namespace = EmailSchema.Email_TargetNamespace)]
    public class PassportType
    {
        public PassportType()
        {
            Document = new PassportDocumentType();
            Expansion = new ExpansionType();
        }

        public PassportDocumentType Document { get; set; }
        public ExpansionType Expansion { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class PassportDocumentType
    {
        public PassportDocumentType()
        {
            Addressee = new List<OfficialPersonType>();
            Task = new List<PassportTaskType>();
        }

        /// <summary>The sender's number and date of the document.</summary>
        public string RegNumber { get; set; }

        public DateTime? RegDate { get; set; }

        [XmlIgnore]
        public bool RegDateSpecified => RegDate.HasValue;

        /// <summary>The persons of the recipient the document is addressed to.</summary>
        [XmlElement]
        public List<OfficialPersonType> Addressee { get; set; }

        [XmlElement]
        public List<PassportTaskType> Task { get; set; }
    }

    /// <summary>
    /// A task of the message; Kind "Резолюция" marks a resolution, which must have an author.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class PassportTaskType
    {
        public PassportTaskType()
        {
            Executor = new List<TaskExecutorType>();
        }

        /// <summary>The sender's identifier of the task; a repeated message carries the same one.</summary>
        public string ID { get; set; }
        public string Kind { get; set; }
        public string TaskText { get; set; }
        public OfficialPersonType Author { get; set; }
        public DateTime? Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified => Date.HasValue;

        public DateTime? PlanDate { get; set; }

        [XmlIgnore]
        public bool PlanDateSpecified => PlanDate.HasValue;

        [XmlElement]
        public List<TaskExecutorType> Executor { get; set; }
    }

    /// <summary>
    /// An executor: a person of the recipient, or an organisation (with its representative).
    /// </summary>
    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class TaskExecutorType
    {
        [XmlAttribute]
        public bool Responsible { get; set; }

        public OfficialPersonType OfficialPerson { get; set; }
        public TaskOrganizationType Organization { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class ExpansionType
    {
        public ExpansionType()
        {
            File = new List<ExpansionFileType>();
        }

        [XmlElement]
        public List<ExpansionFileType> File { get; set; }
    }

    /// <summary>
    /// A file attached to the message; only files with Type above zero are unpacked.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class ExpansionFileType
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int Type { get; set; }
    }
}
