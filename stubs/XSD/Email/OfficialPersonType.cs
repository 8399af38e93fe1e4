// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD.Email).
using System;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD.Email
{
    /// <summary>
    /// A person of the e-mail exchange, valid against EmailSchema.Common.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class OfficialPersonType
    {
        public string Name { get; set; }
        public OfficialType Official { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class OfficialType
    {
        public string Department { get; set; }
        public string Post { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = EmailSchema.Email_TargetNamespace)]
    public class TaskOrganizationType
    {
        public string FullName { get; set; }
        public string ShortName { get; set; }
        public OfficialPersonType OfficialPerson { get; set; }
    }
}
