// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// The body of a notification package: what happened to the initial document.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Notification
    {
        public Notification()
        {
            Forwarding = new List<Forwarding>();
            Redirection = new List<Redirection>();
            Consideration = new List<Consideration>();
            Report = new List<TaskReport>();
            Answer = new List<Answer>();
            AddresseeRegNotification = new List<AddresseRegistration>();
            Direction = new List<Direction>();
        }

        public InitialDoc InitialDoc { get; set; }

        public DateTime? Reception { get; set; }

        [XmlIgnore]
        public bool ReceptionSpecified => Reception.HasValue;

        public Registration Registration { get; set; }

        [XmlElement]
        public List<Forwarding> Forwarding { get; set; }

        [XmlElement]
        public List<Redirection> Redirection { get; set; }

        [XmlElement]
        public List<Consideration> Consideration { get; set; }

        [XmlElement]
        public List<TaskReport> Report { get; set; }

        [XmlElement]
        public List<Answer> Answer { get; set; }

        [XmlElement]
        public List<Direction> Direction { get; set; }

        public SignInformation SignInformation { get; set; }
        public Failure Failure { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2016)]
        public Editing Editing { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2018)]
        public Registration ProjectRegistrationNotification { get; set; }

        [XmlElement("AddresseeRegNotification", Namespace = SchemaV3.SEV_TargetNamespaceExt2019_2)]
        public List<AddresseRegistration> AddresseeRegNotification { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class InitialDoc : DeloEntity
    {
        public string VersionUID { get; set; }
        public string Number { get; set; }

        public DateTime? Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified => Date.HasValue;

        public Group Group { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Registration
    {
        public DateTime? SystemDate { get; set; }

        [XmlIgnore]
        public bool SystemDateSpecified => SystemDate.HasValue;

        public string DocumentID { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Forwarding
    {
        public DateTime? Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified => Date.HasValue;

        public Contact Contact { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Redirection
    {
        public DateTime Date { get; set; }
        public DeliveryType Type { get; set; }
        public Contact Contact { get; set; }
        public PrivatePerson PrivatePerson { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Consideration
    {
        public string TaskID { get; set; }
        public string InitialTaskUID { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class TaskReport
    {
        public string TaskID { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Answer
    {
        public DateTime Date { get; set; }
        public string DocumentID { get; set; }
        public DeliveryType Type { get; set; }
    }

    /// <summary>
    /// Registration of the document by one of its addressees; ResutlType is "1" when registered.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespaceExt2019_2)]
    public class AddresseRegistration
    {
        public string ResutlType { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespace)]
        public Contact Contact { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespace)]
        public RegistrationInfo RegistrationInfo { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespace)]
        public DeliveryType DeliveryType { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Direction
    {
        public ApprovalKind VisaSign { get; set; }
        public DateTime Date { get; set; }
        public Contact Contact { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SignInformation
    {
        public string DocumentID { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Failure
    {
        public int Code { get; set; }
        public string Text { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Editing
    {
        public string DocumentID { get; set; }
        public string Text { get; set; }
    }
}
