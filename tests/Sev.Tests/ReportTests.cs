using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Xunit;

namespace Sev.Tests
{
    /// <summary>A sends card 1001 (or project 1200) to B, B registers it and reports back to A.</summary>
    public class ReportTests
    {
        readonly string _dir = Data.Load();
        /// <summary>
        /// Names the store file that is loaded now; Switch saves back to it.
        /// </summary>
        string _current = "org-a.xml";

        void Switch(string name)
        {
            // The current store is saved before the other is loaded, so each organisation's
            // changes survive a switch back. The assignment in the next line happens only after
            // this save.
            Store.Current.Save(Path.Combine(_dir, _current));
            Store.Current = Store.Load(Path.Combine(_dir, _current = name));
        }

        static DocumentInfo Passport(string message) =>
            (DocumentInfo)File.ReadAllText(Path.Combine(message, "DocInfo.xml")).DeserializeFromXml(SevSerializer.DocInfoSerializer);

        static List<SEV_REPORT_Entity> Events(long isn) => EntityHelper.Search(new Query<SEV_REPORT_Entity>()).Where(r => r.ISN_DOC == isn).ToList();

        /// <summary>A's message of card 1001 to B, marked sent, registered by B; B's data is loaded.</summary>
        string DocumentAtB()
        {
            // Picks the claim of the recipient with REF_SEND 1003; Single fails if there is none
            // or more than one.
            var claim = ClaimHelper.GetClaimList(new DOC_RC_Helper { DocRc = new DOC_RC_Ref(1001).Entity })
                .Single(c => c.Recipients.Any(r => r.ISN_REF_SEND == 1003));
            // The claim goes through an XML file, so the message is built from the serialized
            // claim type, not from the helper object.
            File.WriteAllText(Path.Combine(_dir, "claim.xml"), claim.ToXML());
            var xsd = File.ReadAllText(Path.Combine(_dir, "claim.xml")).DeserializeFromXml<Briraria.Delo.Sev.XSD.Claim.Claim>();
            string message = DocumentMessageHelper.MakeDocumentMessage(xsd, Path.Combine(_dir, "out"));
            // The send is marked on A's data, before the switch to B.
            DocumentMessageHelper.MarkSendDocumentResult(xsd, Passport(message).Header.ReturnID, null);
            Switch("org-b.xml");
            DocumentMessageHelper.RegisterDocument(message, "0.1.", "<ReceiveDocumentRule />", "0.1.", "0.2.", null);
            return message;
        }

        /// <summary>
        /// B's data holds card 2001 beforehand, so the single other card is the one registration
        /// created; Single fails if registration made none or several.
        /// </summary>
        static long BCard => EntityHelper.Search(new Query<DOC_RC_Entity>()).Single(d => d.ISN_DOC != 2001).ISN_DOC;

        /// <summary>A receives the report in DIR into the card it is about, as the host would.</summary>
        void ReceiveAtA(string dir)
        {
            // Switching only when needed avoids saving A's store over itself.
            if (_current != "org-a.xml") Switch("org-a.xml");
            var report = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(dir, "Report.xml"), SevSerializer.ReportInfoSerializer);
            // The card is found through the UID of the initial document named in the notification.
            var helper = new DOC_RC_Helper { DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(AssociationHelper.DocRef(report.Notification.InitialDoc.UID)) };
            helper.Changes.Put(helper.DocRc);
            ReportMessageHelper.ReceiveReport(helper, dir, "<ReceiveReportRule />", "0.1.", "0.2.");
        }

        /// <summary>A receives the project report in DIR into its project ISN, as the host would.</summary>
        static void ReceiveProjectAtA(long isn, string dir)
        {
            var helper = new PRJ_RC_Helper { PrjRc = EntityHelper.LoadForEdit<PRJ_RC_Entity>(new PRJ_RC_Ref(isn)) };
            helper.Changes.Put(helper.PrjRc);
            ReportMessageHelper.ReceiveProjectReport(helper, dir, "<ReceiveProjectReportRule />", "0.1.");
        }

        [Fact]
        public void DocumentReports_ReceiptRegistrationTaskReportEditingAndAChangedReplyReachA()
        {
            string message = DocumentAtB();
            string receipt = ReportMessageHelper.MakeReception(Passport(message), new ORGANIZ_CL_Ref("0.1.").Entity).Single();
            string registration = ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r1")).Single();
            ReceiveAtA(receipt);
            ReceiveAtA(registration);
            // The registration is received twice; the Single checks below prove the repeat adds no
            // second event.
            ReceiveAtA(registration);
            Assert.Single(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Frid_ReportDelivery);
            Assert.Single(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Frid_ResolutionPutting);
            // B's registration number is written into A's REF_SEND 1003.
            Assert.Equal("01-15/7", new DOC_RC_Ref(1001).Entity.REF_SEND_List.Single(s => s.ISN_REF_SEND == 1003).REG_N);

            Switch("org-b.xml");
            var reply = EntityHelper.Search(new Query<REPLY_Entity>()).Single(r => r.DUE == "0.1.1.");
            // Search results are not editable, so the reply is loaded again for edit.
            reply = EntityHelper.LoadForEdit<REPLY_Entity>(reply.Ref);
            reply.REPLY_DATE = new DateTime(2026, 12, 10, 15, 0, 0);
            reply.REPLY_TEXT = "Договор подготовлен";
            var changes = new Changes();
            changes.Put(reply);
            changes.Save();
            string taskReport = ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r2")).Single();
            var editing = new Editing { DocumentID = Passport(message).DocumentList.Document.Single(d => d.MainDocument).UID, Text = "отредактирован" };
            string notice = ReportMessageHelper.CreateEditing(BCard, editing, 501, "0.1.").Single();
            ReceiveAtA(taskReport);
            ReceiveAtA(notice);
            Assert.Single(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.FridReport);
            Assert.Contains(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.DocumentEdited && e.INFO.EndsWith("отредактирован"));
            Assert.Equal("Договор подготовлен", new REPLY_Ref(1011).Entity.REPLY_TEXT);

            // The earlier reply and Changes are reused. After the switch, Save writes to B's
            // store.
            Switch("org-b.xml");
            reply.REPLY_TEXT = "Договор подписан";
            changes.Save();
            ReceiveAtA(ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r3")).Single());
            Assert.Equal("Договор подписан", new REPLY_Ref(1011).Entity.REPLY_TEXT);
            // A changed reply replaces the text of the existing task-report event instead of
            // adding a second one.
            Assert.Single(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.FridReport && e.INFO.Contains("Договор подписан"));
        }

        [Fact]
        public void SecondFailure_ReplacesTheFirstAndMovesTheStamp_AnOlderReportChangesNothing()
        {
            var passport = Passport(DocumentAtB());
            var owner = new ORGANIZ_CL_Ref("0.1.").Entity;
            string first = ReportMessageHelper.MakeFailure(passport, owner, new Failure { Text = "Первый отказ" }, null).Single();
            // This registration report is created before the second failure, so it is older than
            // it.
            string older = ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r1")).Single();
            // Keeps the second failure's time later than the first failure's and the registration
            // report's.
            System.Threading.Thread.Sleep(1000);
            string second = ReportMessageHelper.MakeFailure(passport, owner, new Failure { Text = "Второй отказ" }, null).Single();
            // The first failure arrives again last, to show that an earlier report never overrides
            // a later failure.
            foreach (string dir in new[] { first, second, older, first })
                ReceiveAtA(dir);
            Assert.EndsWith("Второй отказ", Events(1001).Single(e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Frid_ReportFailure).INFO);
            Assert.Equal(Events(1001).Single(e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Frid_ReportFailure).EVENT_DATE,
                Events(1001).Single(e => e.ISN_REPORT_EVENT == (long)SevEventIsn.ExamenResult).EVENT_DATE);
            Assert.DoesNotContain(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Frid_ResolutionPutting);
        }

        [Fact]
        public void DocumentReport_WrittenOnlyWhenTheCardChangedAndItsFilesAreRead()
        {
            DocumentAtB();
            Assert.Single(ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r1")));
            // Nothing changed since the last report, so none is written.
            Assert.Empty(ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r2")));
            var card = EntityHelper.LoadForEdit<DOC_RC_Entity>(new DOC_RC_Ref(BCard));
            card.FREE_NUM = "Вх-1";
            var changes = new Changes();
            changes.Put(card);
            changes.Save();
            // A file that cannot be read stops the report; once it can, the report goes out.
            long file = card.REF_FILE_List[0].ISN_REF_FILE;
            byte[] contents = Store.Current.GetFile("REF_FILE", file);
            Store.Current.SetFile("REF_FILE", file, null);
            // With the file's contents removed, no report is written, even though the card
            // changed.
            Assert.Empty(ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r3")));
            Store.Current.SetFile("REF_FILE", file, contents);
            // The same folder can be used again because the failed attempt left no report.
            Assert.Single(ReportMessageHelper.CreateReport(BCard, Path.Combine(_dir, "r3")));
        }

        [Fact]
        public void FailureFromTheUi_IsRecordedAtA()
        {
            string message = DocumentAtB();
            string manual = Path.Combine(SevConfigHelper.GetDirectory(), "Manual");
            Directory.CreateDirectory(manual);
            Directory.Move(message, Path.Combine(manual, "msg"));
            // The UI operation receives the envelope's name; the envelope names the message folder
            // relative to Manual.
            XmlSerializationHelper.SerializeToFile(new Envelop { MessageDir = "msg" }, Path.Combine(manual, "msg.env"));
            string outDir = Path.Combine(SevConfigHelper.GetDirectory(), "Out");

            new UIServiceOperations().SendFailure(new RequestContextBase(), "msg.env", "Документ не по адресу");

            string failure = Directory.GetDirectories(outDir).Single();
            // The reply goes out as one folder under Out, plus an envelope next to it whose name
            // is the folder name plus ".env", and the envelope names that folder.
            Assert.Equal(Path.GetFileName(failure), XmlSerializationHelper.DeserializeFromFile<Envelop>(failure + ".env").MessageDir);
            ReceiveAtA(failure);
            Assert.Contains(Events(1001), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Frid_ReportFailure && e.INFO.EndsWith("Документ не по адресу"));
        }

        [Fact]
        public void UiUpdate_TakesAMessageUnderManualAndSendsAnEditingNoticeInAnEnvelopeNamingItsFolder()
        {
            string message = DocumentAtB();
            // A full path outside Manual is rejected. Assert.Throws requires exactly Exception,
            // not a derived type.
            Assert.Throws<Exception>(() => new UIServiceOperations().UpdateDocumentTyped(new RequestContextBase(), BCard.ToString(), message));
            Directory.CreateDirectory(Path.Combine(SevConfigHelper.GetDirectory(), "Manual"));
            Directory.Move(message, Path.Combine(SevConfigHelper.GetDirectory(), "Manual", "msg"));
            var result = new UIServiceOperations().UpdateDocumentTyped(new RequestContextBase(), BCard.ToString(), "msg");

            Assert.Equal(Briraria.Delo.Sev.Email.EmailDocumentUpdateState.None, result.State);
            string notice = Directory.GetDirectories(Path.Combine(SevConfigHelper.GetDirectory(), "Out")).Single();
            Assert.Equal(Path.GetFileName(notice), XmlSerializationHelper.DeserializeFromFile<Envelop>(notice + ".env").MessageDir);
        }

        [Fact]
        public void ProjectReports_ReceiptVisaAndSignatureReachAOnce_ANoticeKeepsTheVisa_AWithdrawalClearsIt()
        {
            var claim = ClaimHelper.GetClaimList(new PRJ_RC_Helper { PrjRc = new PRJ_RC_Ref(1200).Entity }).Single();
            var xsd = claim.ToXML().DeserializeFromXml<Briraria.Delo.Sev.XSD.Claim.ProjectClaim>();
            string message = DocumentMessageHelper.MakeProjectMessage(xsd, Path.Combine(_dir, "out"));
            DocumentMessageHelper.MarkSendProjectResult(xsd, Passport(message).Header.ReturnID, null);
            Switch("org-b.xml");
            DocumentMessageHelper.RegisterProject(message, "0.3.", File.ReadAllText(Path.Combine(_dir, "receive-prj.xml")), "0.1.", "0.2.");
            var project = EntityHelper.LoadForEdit<PRJ_RC_Entity>(EntityHelper.Search(new Query<PRJ_RC_Entity>()).Single().Ref);
            string receipt = ReportMessageHelper.MakeReception(Passport(message), new ORGANIZ_CL_Ref("0.1.").Entity).Single();
            foreach (var vs in project.PRJ_VISA_SIGN_List)
            {
                vs.REP_DATE = new DateTime(2026, 12, 8);
                // A visa gets a visa type and a signature gets a sign type; each needs its
                // REP_DATE as well.
                if (vs.KIND == (int)ApprovalKind.Visa) vs.ISN_VISA_TYPE = 1; else vs.SIGN_TYPE = 1;
            }
            var changes = new Changes();
            changes.Put(project);
            changes.Save();
            string report = ReportMessageHelper.CreateProjectReport(project.ISN_PRJ, Path.Combine(_dir, "r1"), null).Single();

            // The editing notice is created before the visa is withdrawn, so it is built while the
            // visa is still given.
            var editing = new Editing { DocumentID = Passport(message).DocumentList.Document.Single(d => d.MainDocument).UID, Text = "отредактирован" };
            string notice = ReportMessageHelper.CreateProjectEditing(project.ISN_PRJ, editing, 501, "0.1.").Single();
            var visa = project.PRJ_VISA_SIGN_List.Single(vs => vs.KIND == (int)ApprovalKind.Visa);
            visa.REP_DATE = null;
            visa.ISN_VISA_TYPE = null;
            changes.Save();
            // Built after clearing the visa's date and type, so this report withdraws the visa.
            string withdrawal = ReportMessageHelper.CreateProjectReport(project.ISN_PRJ, Path.Combine(_dir, "r2"), null).Single();

            Switch("org-a.xml");
            // The report is received twice; each event must still appear only once, and the notice
            // must leave the dates in place.
            foreach (string dir in new[] { receipt, report, report, notice })
                ReceiveProjectAtA(1200, dir);
            Assert.Single(Events(1200), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.Delivery);
            Assert.Single(Events(1200), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.VisaSign);
            Assert.Single(Events(1200), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.SingDocument);
            Assert.All(new PRJ_RC_Ref(1200).Entity.PRJ_VISA_SIGN_List, vs => Assert.Equal(new DateTime(2026, 12, 8), vs.REP_DATE));

            ReceiveProjectAtA(1200, withdrawal);
            Assert.DoesNotContain(Events(1200), e => e.ISN_REPORT_EVENT == (long)SevEventIsn.VisaSign);
            // Only visa-sign 1201 loses its date; 1202 keeps the date it had.
            Assert.Null(new PRJ_VISA_SIGN_Ref(1201).Entity.REP_DATE);
            Assert.Equal(new DateTime(2026, 12, 8), new PRJ_VISA_SIGN_Ref(1202).Entity.REP_DATE);
        }

        [Fact]
        public void ProjectReport_CarriesTheChangedFileOnce_AGetsItAsANewVersionWithItsRestriction()
        {
            var claim = ClaimHelper.GetClaimList(new PRJ_RC_Helper { PrjRc = new PRJ_RC_Ref(1100).Entity })[0].ToXML().DeserializeFromXml<Briraria.Delo.Sev.XSD.Claim.ProjectClaim>();
            string message = DocumentMessageHelper.MakeProjectMessage(claim, Path.Combine(_dir, "out"));
            DocumentMessageHelper.MarkSendProjectResult(claim, Passport(message).Header.ReturnID, null);
            Switch("org-b.xml");
            DocumentMessageHelper.RegisterProject(message, "0.3.", File.ReadAllText(Path.Combine(_dir, "receive-prj.xml")), "0.1.", "0.2.");
            // B gives its visa and changes the file (a new eTag), sendable and under a strict restriction.
            var project = EntityHelper.LoadForEdit<PRJ_RC_Entity>(EntityHelper.Search(new Query<PRJ_RC_Entity>()).Single().Ref);
            var visa = project.PRJ_VISA_SIGN_List.Single(vs => vs.KIND == (int)ApprovalKind.Visa);
            visa.REP_DATE = new DateTime(2026, 12, 8);
            visa.ISN_VISA_TYPE = 1;
            var file = project.REF_FILE_List.Single();
            file.SEND_ENABLED = 1;
            file.ACCESS_MODE = 5;
            var changes = new Changes();
            changes.Put(project);
            changes.Save();
            // The new eTag is assigned after saving, so the report sees the file as changed.
            AssociationHelper.AssignUID("REF_FILE.ETAG", file.ISN_REF_FILE, "changed", "0.1.");
            string report = ReportMessageHelper.CreateProjectReport(project.ISN_PRJ, Path.Combine(_dir, "r1"), null).Single();
            var sent = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(report, "Report.xml"), SevSerializer.ReportInfoSerializer);
            // The changed file is carried once in the report's main document.
            Assert.Single(sent.DocumentList.Document.Single(d => d.MainDocument).File);

            Switch("org-a.xml");
            ReceiveProjectAtA(1100, report);
            // A keeps its file with mode 1 and adds the new version with mode 4. It does not take
            // B's value of 5.
            Assert.Equal(new int?[] { 1, 4 }, new PRJ_RC_Ref(1100).Entity.REF_FILE_List.Select(f => f.ACCESS_MODE));
        }
    }
}
