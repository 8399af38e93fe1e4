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
            Task = new List<PassportTaskType>();
        }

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
        public string Kind { get; set; }
        public string TaskText { get; set; }
        public OfficialPersonType Author { get; set; }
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
