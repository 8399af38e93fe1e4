// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// A document of the package: the main document, a project, or a linked/correspondent one.
    /// Members of the extension schemas carry their own namespace here as in SevSerializer, so
    /// the plain serializer and SevSerializer read and write the same XML.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Document : DeloEntity
    {
        public Document()
        {
            Author = new List<DocumentAuthor>();
            Rubric = new List<Rubric>();
            File = new List<DeloFile>();
            Visa = new List<Visa>();
            Addressee = new List<Addressee>();
            Writer = new List<Writer>();
            AdditionalField = new List<AdditionalField>();
            Link = new List<Link>();
            AccompDoc = new List<AccompDoc>();
            Approval = new List<Approval>();
        }

        public string VersionUID { get; set; }
        public string BatchLID { get; set; }
        public string DocumentID { get; set; }
        public DocumentType Type { get; set; }
        public bool MainDocument { get; set; }

        /// <summary>
        /// The project stage code; written as its number, since the codes have no names here.
        /// </summary>
        [XmlIgnore]
        public Status? Status { get; set; }

        [XmlElement("Status")]
        public int _xmlSurrogateStatus
        {
            get { return (int)Status; }
            set { Status = (Status)value; }
        }

        [XmlIgnore]
        public bool _xmlSurrogateStatusSpecified => Status.HasValue;

        public int? Version { get; set; }

        [XmlIgnore]
        public bool VersionSpecified => Version.HasValue;

        public RegistrationInfo RegistrationInfo { get; set; }

        [XmlElement]
        public List<DocumentAuthor> Author { get; set; }

        public Group Group { get; set; }
        public Access Access { get; set; }
        public string Consists { get; set; }
        public string Annotation { get; set; }
        public string Note { get; set; }

        public bool? Collective { get; set; }

        [XmlIgnore]
        public bool CollectiveSpecified => Collective.HasValue;

        [XmlElement]
        public List<Rubric> Rubric { get; set; }

        [XmlElement]
        public List<DeloFile> File { get; set; }

        [XmlElement]
        public List<Visa> Visa { get; set; }

        [XmlElement]
        public List<Addressee> Addressee { get; set; }

        [XmlElement]
        public List<Writer> Writer { get; set; }

        [XmlElement]
        public List<AdditionalField> AdditionalField { get; set; }

        [XmlElement]
        public List<Link> Link { get; set; }

        [XmlElement("AccompDoc", Namespace = SchemaV3.SEV_TargetNamespaceExt2016)]
        public List<AccompDoc> AccompDoc { get; set; }

        /// <summary>
        /// The E_DOCUMENT code; written as its number under the name EDocument.
        /// </summary>
        [XmlIgnore]
        public EDocument? EDocument { get; set; }

        [XmlElement("EDocument", Namespace = SchemaV3.SEV_TargetNamespaceExt2016)]
        public int _xmlSurrogateEDocument
        {
            get { return (int)EDocument; }
            set { EDocument = (EDocument)value; }
        }

        [XmlIgnore]
        public bool _xmlSurrogateEDocumentSpecified => EDocument.HasValue;

        [XmlElement]
        public List<Approval> Approval { get; set; }

        public DocumentControl Control { get; set; }
        public DeliveryType DeliveryType { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class RegistrationInfo
    {
        private DateTime? _date;

        public string Number { get; set; }

        /// <summary>
        /// Setting the date marks it specified; an unset date is not written.
        /// </summary>
        public DateTime Date
        {
            get { return _date.GetValueOrDefault(); }
            set { _date = value; }
        }

        [XmlIgnore]
        public bool DateSpecified => _date.HasValue;
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class DocumentAuthor
    {
        public Contact Contact { get; set; }
        public PrivatePerson PrivatePerson { get; set; }
        public RegistrationInfo RegistrationInfo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Visa
    {
        public Contact Contact { get; set; }

        public DateTime? SignDate { get; set; }

        [XmlIgnore]
        public bool SignDateSpecified => SignDate.HasValue;

        public string VisaInfo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Addressee
    {
        public Contact Contact { get; set; }
        public PrivatePerson PrivatePerson { get; set; }

        public long? AddresseeID { get; set; }

        [XmlIgnore]
        public bool AddresseeIDSpecified => AddresseeID.HasValue;

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2019)]
        public string Consists { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2019)]
        public string Type { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Writer
    {
        public Contact Contact { get; set; }
        public string AddInfo { get; set; }
    }

    /// <summary>
    /// Value holds a string, bool, DateTime or decimal; it is written with its xsi:type.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class AdditionalField
    {
        public string Name { get; set; }
        public AdditionalFieldType Type { get; set; }
        public object Value { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Link : DeloEntity
    {
        public string DocumentID { get; set; }
        public string Description { get; set; }
        public LinkType LinkType { get; set; }
        public string URLString { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class AccompDoc
    {
        public string DocumentID { get; set; }
    }

    /// <summary>
    /// A visa or signature of a project.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Approval : DeloEntity
    {
        public Approval()
        {
            File = new List<DeloFile>();
        }

        public ApprovalKind Kind { get; set; }
        public Contact Contact { get; set; }

        public DateTime? SignDate { get; set; }

        [XmlIgnore]
        public bool SignDateSpecified => SignDate.HasValue;

        public string MainInfo { get; set; }
        public string AddInfo { get; set; }

        [XmlElement]
        public List<DeloFile> File { get; set; }

        public Contact ParentContact { get; set; }

        [XmlIgnore]
        public DateTime? TermDate { get; set; }

        [XmlElement("TermDate", Namespace = SchemaV3.SEV_TargetNamespaceExt2016)]
        public DateTime _xmlSurrogateTermDate
        {
            get { return (DateTime)TermDate; }
            set { TermDate = value; }
        }

        [XmlIgnore]
        public bool _xmlSurrogateTermDateSpecified => TermDate.HasValue;
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class DocumentControl
    {
        public ControlState State { get; set; }

        public DateTime? Deadline { get; set; }

        [XmlIgnore]
        public bool DeadlineSpecified => Deadline.HasValue;
    }

    /// <summary>
    /// A file of a document, task, executor or approval; ResourceID points at the package resource
    /// holding its content.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class DeloFile : DeloEntity
    {
        public DeloFile()
        {
            EDS = new List<EDS>();
        }

        [XmlAttribute("eTag", Namespace = SchemaV3.SEV_TargetNamespaceExt2015)]
        public string eTag { get; set; }

        public string Description { get; set; }
        public string Extension { get; set; }

        public long? Size { get; set; }

        [XmlIgnore]
        public bool SizeSpecified => Size.HasValue;

        [XmlElement]
        public List<EDS> EDS { get; set; }

        public DateTime? ModificationTime { get; set; }

        [XmlIgnore]
        public bool ModificationTimeSpecified => ModificationTime.HasValue;

        public Access Access { get; set; }
        public Restriction Restriction { get; set; }

        public int? ResourceID { get; set; }

        [XmlIgnore]
        public bool ResourceIDSpecified => ResourceID.HasValue;
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Restriction
    {
        public int Data { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// An electronic signature of a file.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class EDS : DeloEntity
    {
        public DateTime? Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified => Date.HasValue;

        /// <summary>
        /// The signature kind code; written as its number under the name KindID.
        /// </summary>
        [XmlIgnore]
        public EDSKind? KindID { get; set; }

        [XmlElement("KindID")]
        public int _xmlSurrogateKindID
        {
            get { return (int)KindID; }
            set { KindID = (EDSKind)value; }
        }

        [XmlIgnore]
        public bool _xmlSurrogateKindIDSpecified => KindID.HasValue;

        public string Certificate { get; set; }
        public string Type { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2019_2)]
        public EDSContact EDSContact { get; set; }

        public int? ResourceID { get; set; }

        [XmlIgnore]
        public bool ResourceIDSpecified => ResourceID.HasValue;
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespaceExt2019_2)]
    public class EDSContact
    {
        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespace)]
        public Contact Contact { get; set; }
    }
}
