// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// The departments of the sender, sent for synchronisation (SyncInfo.xml).
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    [XmlRoot(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SyncInfo
    {
        public SyncInfo()
        {
            SyncDepartments = new SyncDepartments();
        }

        public MessageHeader Header { get; set; }
        public SyncDepartments SyncDepartments { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SyncDepartments
    {
        public SyncDepartments()
        {
            SyncContacts = new List<SyncContact>();
        }

        [XmlAttribute]
        public string OperationName { get; set; }

        [XmlElement("SyncContact")]
        public List<SyncContact> SyncContacts { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SyncContact
    {
        public SyncContact()
        {
            ContactInfo = new ContactInfo();
        }

        public Contact Contact { get; set; }
        public ContactInfo ContactInfo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ContactInfo
    {
        [XmlAttribute]
        public bool Deleted { get; set; }

        [XmlAttribute]
        public string IdentityCode { get; set; }
    }

    /// <summary>
    /// The receiver's result of a synchronisation (SyncReport.xml).
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    [XmlRoot(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SyncReport
    {
        public SyncReport()
        {
            SyncDepartments = new SyncReportDepartments();
        }

        public MessageHeader Header { get; set; }
        public SyncReportDepartments SyncDepartments { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SyncReportDepartments
    {
        public SyncReportDepartments()
        {
            ResultContact = new List<ResultContact>();
        }

        [XmlAttribute]
        public string OperationName { get; set; }

        [XmlElement]
        public List<ResultContact> ResultContact { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ResultContact
    {
        public ResultContact()
        {
            ResultInfo = new ResultInfo();
        }

        public SyncContact SyncContact { get; set; }
        public ResultInfo ResultInfo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ResultInfo
    {
        public ResultInfo()
        {
            Result = new List<string>();
        }

        [XmlElement]
        public List<string> Result { get; set; }
    }
}
