// Stand-in for the host program's exchange-format library (Briraria.Delo.Xsd.Resources).
namespace Briraria.Delo.Xsd.Resources
{
    /// <summary>
    /// The schemas of the e-mail passport: Passport holds the message, Common the person and
    /// organisation types it shares with the update result.
    /// </summary>
    public static class EmailSchema
    {
        public const string Email_TargetNamespace = "http://www.briraria.ru/2010/email";

        public const string Passport =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" xmlns=""http://www.briraria.ru/2010/email""
           targetNamespace=""http://www.briraria.ru/2010/email"" elementFormDefault=""qualified"">
  <xs:element name=""Passport"" type=""PassportType""/>
  <xs:complexType name=""PassportType"">
    <xs:sequence>
      <xs:element name=""Document"" type=""PassportDocumentType"" minOccurs=""0""/>
      <xs:element name=""Expansion"" type=""ExpansionType"" minOccurs=""0""/>
    </xs:sequence>
  </xs:complexType>
  <xs:complexType name=""PassportDocumentType"">
    <xs:sequence>
      <xs:element name=""RegNumber"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""RegDate"" type=""xs:dateTime"" minOccurs=""0""/>
      <xs:element name=""Addressee"" type=""OfficialPersonType"" minOccurs=""0"" maxOccurs=""unbounded""/>
      <xs:element name=""Task"" type=""PassportTaskType"" minOccurs=""0"" maxOccurs=""unbounded""/>
    </xs:sequence>
  </xs:complexType>
  <xs:complexType name=""PassportTaskType"">
    <xs:sequence>
      <xs:element name=""ID"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""Kind"" type=""xs:string""/>
      <xs:element name=""TaskText"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""Author"" type=""OfficialPersonType"" minOccurs=""0""/>
      <xs:element name=""Date"" type=""xs:dateTime"" minOccurs=""0""/>
      <xs:element name=""PlanDate"" type=""xs:dateTime"" minOccurs=""0""/>
      <xs:element name=""Executor"" type=""TaskExecutorType"" minOccurs=""0"" maxOccurs=""unbounded""/>
    </xs:sequence>
  </xs:complexType>
  <xs:complexType name=""TaskExecutorType"">
    <xs:sequence>
      <xs:element name=""OfficialPerson"" type=""OfficialPersonType"" minOccurs=""0""/>
      <xs:element name=""Organization"" type=""TaskOrganizationType"" minOccurs=""0""/>
    </xs:sequence>
    <xs:attribute name=""Responsible"" type=""xs:boolean"" use=""optional""/>
  </xs:complexType>
  <xs:complexType name=""ExpansionType"">
    <xs:sequence>
      <xs:element name=""File"" type=""ExpansionFileType"" minOccurs=""0"" maxOccurs=""unbounded""/>
    </xs:sequence>
  </xs:complexType>
  <xs:complexType name=""ExpansionFileType"">
    <xs:attribute name=""Name"" type=""xs:string"" use=""required""/>
    <xs:attribute name=""Type"" type=""xs:int"" use=""required""/>
  </xs:complexType>
</xs:schema>";

        public const string Common =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" xmlns=""http://www.briraria.ru/2010/email""
           targetNamespace=""http://www.briraria.ru/2010/email"" elementFormDefault=""qualified"">
  <xs:complexType name=""OfficialPersonType"">
    <xs:sequence>
      <xs:element name=""Name"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""Official"" type=""OfficialType"" minOccurs=""0""/>
    </xs:sequence>
  </xs:complexType>
  <xs:complexType name=""OfficialType"">
    <xs:sequence>
      <xs:element name=""Department"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""Post"" type=""xs:string"" minOccurs=""0""/>
    </xs:sequence>
  </xs:complexType>
  <xs:complexType name=""TaskOrganizationType"">
    <xs:sequence>
      <xs:element name=""FullName"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""ShortName"" type=""xs:string"" minOccurs=""0""/>
      <xs:element name=""OfficialPerson"" type=""OfficialPersonType"" minOccurs=""0""/>
    </xs:sequence>
  </xs:complexType>
</xs:schema>";
    }
}
