/*
 * Tests the exchange XML types: the text report of an e-mail requisites update, round trips of
 * DocumentInfo and ReportInfo through SevSerializer, and the element names SevDocumentUpdateResult
 * writes for file lists. The round-trip tests check that each field added by an extension is
 * written in that extension's namespace, not the base one. They also check that empty values are
 * left out rather than written as nil, and that reading back restores the values. NewSevValidator
 * registers the base schema and each extension schema by namespace, so a serialised passport can
 * be validated against all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Email;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.Utils;
using Briraria.Delo.XSD;
using Briraria.Delo.XSD.Email;
using Briraria.Delo.Xsd.Resources;
using Xunit;

namespace Sev.Tests
{
    public class XsdTests
    {
        /// <summary>
        /// Namespace constants used to build XName values, so each extension field is looked up in
        /// its own namespace.
        /// </summary>
        const string Sev = SchemaV3.SEV_TargetNamespace;
        const string Ext2015 = SchemaV3.SEV_TargetNamespaceExt2015;
        const string Ext2016 = SchemaV3.SEV_TargetNamespaceExt2016;
        const string Ext2018 = SchemaV3.SEV_TargetNamespaceExt2018;
        const string Ext2019 = SchemaV3.SEV_TargetNamespaceExt2019;
        const string Ext2019_2 = SchemaV3.SEV_TargetNamespaceExt2019_2;

        /// <summary>
        /// The headline depends on the state and on whether anything is missing. None with nothing
        /// missing reads as not needed, while None with missing items reads as an error.
        /// </summary>
        [Theory]
        [InlineData(EmailDocumentUpdateState.None, false, "Досылка реквизитов не требуется")]
        [InlineData(EmailDocumentUpdateState.None, true, "Ошибка в досылке реквизитов.")]
        [InlineData(EmailDocumentUpdateState.Full, true, "Выполнена полная досылка реквизитов.")]
        [InlineData(EmailDocumentUpdateState.Partial, true, "Выполнена частичная досылка реквизитов.")]
        public void EmailUpdateReport(EmailDocumentUpdateState state, bool missing, string headline)
        {
            var result = new EmailDocumentUpdateResult { State = state };
            // The missing items are one official person and one organisation, whose report lines
            // are checked below.
            if (missing)
            {
                result.OfficialPerson.Add(new OfficialPersonType { Name = "Иванов", Official = new OfficialType { Department = "Отдел", Post = "Начальник" } });
                result.Organization.Add(new TaskOrganizationType { ShortName = "ООО Ромашка" });
            }

            var text = result.GetReport();
            Assert.StartsWith(headline, text);
            // Across the four cases, HasErrors is true only for state None with missing items.
            Assert.Equal(state == EmailDocumentUpdateState.None && missing, result.HasErrors());
            // Details are listed for a partial update and for a failed one, never for a full one.
            var detailed = missing && state != EmailDocumentUpdateState.Full;
            // A person line is formatted as department, name and post joined by " - " and ending
            // with a period.
            Assert.Equal(detailed, text.Contains("Отдел - Иванов - Начальник."));
            Assert.Equal(detailed, text.Contains("ООО Ромашка."));
        }

        [Fact]
        public void DocumentInfoRoundTripThroughSevSerializer()
        {
            var regDate = new DateTime(2024, 3, 5, 10, 30, 0);
            // Starting from Subscriptions.Empty, only ProjectRegistrationSubscription is switched
            // on. AddresseeRegSubscription is still written and reads back with Include false.
            var info = new DocumentInfo { Subscriptions = Subscriptions.Empty };
            info.Header.MessageType = DocumentMessageType.Reception;
            info.Header.Sender = new Sender { Contact = new Contact { Organization = new Organization { UID = "org-1", ShortName = "Org" } } };
            info.Header.ResourceList.Resource.Add(new ResourceInfo { UID = 0, UniqueName = "DocInfo.xml" });
            info.Subscriptions.ProjectRegistrationSubscription.Include = true;
            // The passport fills fields from each extension namespace so that the checks below can
            // find each one where it belongs.
            var doc = new Document { UID = "doc-1", MainDocument = true, Type = DocumentType.Incoming, EDocument = (EDocument)1 };
            doc.RegistrationInfo = new RegistrationInfo { Number = "12/3", Date = regDate };
            doc.AccompDoc.Add(new AccompDoc { DocumentID = "acc-1" });
            doc.Addressee.Add(new Addressee { Type = "Почта", Consists = "2 л." });
            var file = new DeloFile { eTag = "etag-42", Description = "a.pdf", ResourceID = 1 };
            file.EDS.Add(new EDS { KindID = (EDSKind)3, EDSContact = new EDSContact { Contact = new Contact { Organization = new Organization { ShortName = "Signer" } } } });
            doc.File.Add(file);
            // The visa has a term date and the sign has none, so only the first Approval should
            // carry TermDate.
            doc.Approval.Add(new Approval { Kind = ApprovalKind.Visa, TermDate = regDate.AddDays(3) });
            doc.Approval.Add(new Approval { Kind = ApprovalKind.Sign });
            info.DocumentList.Document.Add(doc);

            var xml = info.SerializeToXml(SevSerializer.DocInfoSerializer);
            var parsed = XDocument.Parse(xml);
            XNamespace sev = Sev;
            var xdoc = parsed.Root.Element(sev + "DocumentList").Element(sev + "Document");
            // eTag is an attribute in the 2015 namespace on a File element in the base namespace.
            Assert.Equal("etag-42", (string)xdoc.Element(sev + "File").Attribute(XName.Get("eTag", Ext2015)));
            Assert.Equal(new[] { true, false }, xdoc.Elements(sev + "Approval").Select(a => a.Element(XName.Get("TermDate", Ext2016)) != null));
            // EDocument and AccompDoc belong to the 2016 namespace, and Addressee's Type and
            // Consists belong to 2019.
            Assert.Equal("1", (string)xdoc.Element(XName.Get("EDocument", Ext2016)));
            Assert.NotNull(xdoc.Element(XName.Get("AccompDoc", Ext2016)));
            Assert.NotNull(xdoc.Element(sev + "Addressee").Element(XName.Get("Type", Ext2019)));
            Assert.NotNull(xdoc.Element(sev + "Addressee").Element(XName.Get("Consists", Ext2019)));
            // EDSContact sits in the second 2019 namespace and holds a Contact in the base
            // namespace.
            Assert.NotNull(xdoc.Descendants(XName.Get("EDSContact", Ext2019_2)).Single().Element(sev + "Contact"));
            // Both the 2018 and the second 2019 subscriptions are written, although only the first
            // was switched on.
            Assert.NotNull(parsed.Root.Element(sev + "Subscriptions").Element(XName.Get("ProjectRegistrationSubscription", Ext2018)));
            Assert.NotNull(parsed.Root.Element(sev + "Subscriptions").Element(XName.Get("AddresseeRegSubscription", Ext2019_2)));
            // No attribute is named nil anywhere, so empty values are left out rather than marked
            // nil.
            Assert.DoesNotContain(parsed.Descendants().Attributes(), a => a.Name.LocalName == "nil");
            var validator = NewSevValidator();
            // The XML must validate against every registered schema; the validator's error text is
            // shown if it fails.
            Assert.True(validator.Validate(xml), validator.ErrorsText);

            var back = (DocumentInfo)xml.DeserializeFromXml(SevSerializer.DocInfoSerializer);
            var d = back.GetDocumentList().Single();
            // DateSpecified is true because a date was given, and the date survives the round trip
            // unchanged.
            Assert.True(d.RegistrationInfo.DateSpecified);
            Assert.Equal(regDate, d.RegistrationInfo.Date);
            Assert.Equal("etag-42", d.File[0].eTag);
            Assert.Equal((EDocument)1, d.EDocument);
            Assert.Equal((EDSKind)3, d.File[0].EDS[0].KindID);
            Assert.Equal("Signer", d.File[0].EDS[0].EDSContact.Contact.Organization.ShortName);
            Assert.Equal(regDate.AddDays(3), d.Approval[0].TermDate);
            // The sign approval had no dates, so both TermDate and SignDate read back as null.
            Assert.Null(d.Approval[1].TermDate);
            Assert.Null(d.Approval[1].SignDate);
            Assert.Equal("acc-1", d.AccompDoc.Single().DocumentID);
            Assert.Equal("Почта", d.Addressee[0].Type);
            Assert.Equal("org-1", back.GetSender().Contact.Organization.UID);
            Assert.Equal("DocInfo.xml", back.GetResourceList().Single().UniqueName);
            Assert.True(back.Subscriptions.ProjectRegistrationSubscription.Include);
            Assert.False(back.Subscriptions.AddresseeRegSubscription.Include);
        }

        [Fact]
        public void SevDocumentUpdateResultWritesFileListsWithFileItems()
        {
            var result = new Briraria.Delo.Sev.XSD.SevDocumentUpdateResult();
            // A FileName added to FileConfidentional must be written as a child element named
            // File.
            result.FileConfidentional.Add(new Briraria.Delo.Sev.XSD.FileName { Name = "b.txt" });

            var list = XDocument.Parse(result.SerializeToXml()).Root.Elements().Single(e => e.Name.LocalName == "FileConfidentional");

            Assert.Equal("File", list.Elements().Single().Name.LocalName);
        }

        [Fact]
        public void ReportInfoRoundTripThroughSevSerializer()
        {
            var report = new ReportInfo();
            report.Header.MessageType = DocumentMessageType.Editing;
            // The report fills one notification from each of the 2016, 2018 and second 2019
            // namespaces.
            report.Notification.Editing = new Editing { DocumentID = "d1", Text = "changed" };
            report.Notification.ProjectRegistrationNotification = new Registration { DocumentID = "p1", SystemDate = new DateTime(2024, 1, 2) };
            report.Notification.AddresseeRegNotification.Add(new AddresseRegistration
            {
                ResutlType = "1",
                Contact = new Contact { Organization = new Organization { ShortName = "Addr" } },
                RegistrationInfo = new RegistrationInfo { Number = "7" },
                DeliveryType = new DeliveryType { Name = "СЭВ" },
            });

            var xml = report.SerializeToXml(SevSerializer.ReportInfoSerializer);
            XNamespace sev = Sev;
            var notification = XDocument.Parse(xml).Root.Element(sev + "Notification");
            // Editing is in the 2016 namespace, while its Text child stays in the base namespace.
            Assert.Equal("changed", (string)notification.Element(XName.Get("Editing", Ext2016)).Element(sev + "Text"));
            Assert.NotNull(notification.Element(XName.Get("ProjectRegistrationNotification", Ext2018)));
            var reg = notification.Element(XName.Get("AddresseeRegNotification", Ext2019_2));
            // ResutlType is an element in the second 2019 namespace, while Contact,
            // RegistrationInfo and DeliveryType stay in the base namespace.
            Assert.Equal("1", (string)reg.Element(XName.Get("ResutlType", Ext2019_2)));
            Assert.NotNull(reg.Element(sev + "Contact"));
            Assert.NotNull(reg.Element(sev + "RegistrationInfo"));
            Assert.NotNull(reg.Element(sev + "DeliveryType"));

            var back = (ReportInfo)xml.DeserializeFromXml(SevSerializer.ReportInfoSerializer);
            Assert.Equal("d1", back.Notification.Editing.DocumentID);
            Assert.Equal(new DateTime(2024, 1, 2), back.Notification.ProjectRegistrationNotification.SystemDate);
            var addr = back.Notification.AddresseeRegNotification.Single();
            Assert.Equal("СЭВ", addr.DeliveryType.Name);
            // RegistrationInfo was given no date, so DateSpecified reads back false.
            Assert.False(addr.RegistrationInfo.DateSpecified);
            // The unset Reception reads back as null, while Forwarding reads back as an empty
            // list, not null.
            Assert.Null(back.Notification.Reception);
            Assert.Empty(back.Notification.Forwarding);
        }

        static XmlValidator NewSevValidator()
        {
            var validator = new XmlValidator();
            // The base CommonInfo schema and the extension schemas from 2015 through 2020 are each
            // keyed by their target namespace, so each element is checked against the schema of
            // its own namespace.
            validator.Schemas.AddRange(new[]
            {
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespace, SchemaV3.CommonInfo),
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespaceExt2015, SchemaV3.SevExt2015),
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespaceExt2016, SchemaV3.SevExt2016),
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespaceExt2018, SchemaV3.SevExt2018),
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespaceExt2019, SchemaV3.SevExt2019),
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespaceExt2019_2, SchemaV3.SevExt2019_2),
                new KeyValuePair<string, string>(SchemaV3.SEV_TargetNamespaceExt2020, SchemaV3.SevExt2020),
            });
            return validator;
        }
    }
}
