// Stand-in for the host program's exchange-format library (Briraria.Delo.Xsd.Resources).
namespace Briraria.Delo.Xsd.Resources
{
    /// <summary>
    /// The exchange-format namespaces and their schemas in the plainest working form: the base
    /// schema declares the package roots, each extension schema the members it adds. Elements
    /// declared without a type are xs:anyType, so their content is checked laxly, against the
    /// global declarations where there are some (TermDate must be a date, EDocument a number).
    /// </summary>
    public static class SchemaV3
    {
        public const string SEV_TargetNamespace = "http://www.briraria.ru/2010/sev";
        public const string SEV_TargetNamespaceExt2015 = "http://www.briraria.ru/2010/sev/Ext2015";
        public const string SEV_TargetNamespaceExt2016 = "http://www.briraria.ru/2010/sev/Ext2016";
        public const string SEV_TargetNamespaceExt2018 = "http://www.briraria.ru/2010/sev/Ext2018";
        public const string SEV_TargetNamespaceExt2019 = "http://www.briraria.ru/2010/sev/Ext2019";
        public const string SEV_TargetNamespaceExt2019_2 = "http://www.briraria.ru/2010/sev/Ext2019_2";
        public const string SEV_TargetNamespaceExt2020 = "http://www.briraria.ru/2010/sev/Ext2020";

        public const string CommonInfo =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev"" elementFormDefault=""qualified"">
  <xs:element name=""DocumentInfo""/>
  <xs:element name=""ReportInfo""/>
  <xs:element name=""SyncInfo""/>
  <xs:element name=""SyncReport""/>
</xs:schema>";

        public const string SevExt2015 =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev/Ext2015"" elementFormDefault=""qualified"">
  <xs:attribute name=""eTag"" type=""xs:string""/>
</xs:schema>";

        public const string SevExt2016 =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev/Ext2016"" elementFormDefault=""qualified"">
  <xs:element name=""AccompDoc""/>
  <xs:element name=""Editing""/>
  <xs:element name=""TermDate"" type=""xs:dateTime""/>
  <xs:element name=""EDocument"" type=""xs:int""/>
</xs:schema>";

        public const string SevExt2018 =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev/Ext2018"" elementFormDefault=""qualified"">
  <xs:element name=""ProjectRegistrationNotification""/>
  <xs:element name=""ProjectRegistrationSubscription""/>
</xs:schema>";

        public const string SevExt2019 =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev/Ext2019"" elementFormDefault=""qualified"">
  <xs:element name=""Type"" type=""xs:string""/>
  <xs:element name=""Consists"" type=""xs:string""/>
</xs:schema>";

        public const string SevExt2019_2 =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev/Ext2019_2"" elementFormDefault=""qualified"">
  <xs:element name=""EDSContact""/>
  <xs:element name=""AddresseeRegNotification""/>
  <xs:element name=""AddresseeRegSubscription""/>
</xs:schema>";

        public const string SevExt2020 =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""http://www.briraria.ru/2010/sev/Ext2020"" elementFormDefault=""qualified"">
</xs:schema>";
    }
}
