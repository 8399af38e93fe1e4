// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// An addressee or author: an organisation, optionally narrowed to a department and person.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Contact
    {
        public Contact()
        {
            Address = new List<Address>();
            Econtact = new List<Econtact>();
        }

        public Organization Organization { get; set; }
        public Department Department { get; set; }
        public OfficialPerson OfficialPerson { get; set; }

        [XmlElement]
        public List<Address> Address { get; set; }

        [XmlElement]
        public List<Econtact> Econtact { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Organization : DeloEntity
    {
        public string ShortName { get; set; }
        public string FullName { get; set; }
        public string INN { get; set; }
        public string OKPO { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Department : DeloEntity
    {
        public string Name { get; set; }
        public string Index { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class OfficialPerson : DeloEntity
    {
        public string FIO { get; set; }
        public string Post { get; set; }
        public string Index { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Address
    {
        public string ZipCode { get; set; }
        public Region Region { get; set; }
        public string Settlement { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// An electronic contact; Type "e" is an e-mail address, "t" a phone number.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Econtact
    {
        [XmlAttribute]
        public string Type { get; set; }

        [XmlText]
        public string Address { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class PrivatePerson : DeloEntity
    {
        public PrivatePerson()
        {
            Address = new List<Address>();
            Econtact = new List<Econtact>();
        }

        public string FIO { get; set; }

        public Sex? Sex { get; set; }

        [XmlIgnore]
        public bool SexSpecified => Sex.HasValue;

        public string INN { get; set; }
        public Passport Passport { get; set; }

        [XmlElement]
        public List<Address> Address { get; set; }

        [XmlElement]
        public List<Econtact> Econtact { get; set; }

        public string SNILS { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Passport
    {
        public string Series { get; set; }
        public string Number { get; set; }
        public string GivenBy { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class EDMS : DeloEntity
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Region : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Group : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Access : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Rubric : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class LinkType : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Category : DeloEntity
    {
        public string Text { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ExecutionStatus : DeloEntity
    {
        public string Text { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ProjectPriority : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ProjectStatus : DeloEntity
    {
        public string Name { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class DeliveryType : DeloEntity
    {
        public string Name { get; set; }
    }
}
