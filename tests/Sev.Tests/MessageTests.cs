/*
 * Runs the exchange between organisations A and B through a message folder. On A's side
 * (org-a.xml), a claim of card 1001 or project 1100 becomes a folder holding DocInfo.xml and
 * files. SendToB and SendProjectToB then load org-b.xml into Store.Current, so later queries,
 * registrations and updates see B's data. Tests change a message by reading the passport, editing
 * it and serializing it back into the folder before B reads it. An update needs the key of the
 * card or project that an earlier registration of the same message made.
 */
using System.IO;
using System.Linq;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Xunit;

namespace Sev.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Loads A's data. Tests that never send stay in A's store throughout.
        /// </summary>
        readonly string _dir = Data.Load();
        /// <summary>
        /// A receive rule with no settings, for tests that need no file filter or script options.
        /// </summary>
        const string Rule = "<ReceiveDocumentRule />";

        /// <summary>A builds the message of card 1001 for B and marks it sent; B's data is loaded.</summary>
        string SendToB()
        {
            // The claim is written to claim.xml and read back as the XSD Claim type, the form
            // MakeDocumentMessage takes.
            var claim = ClaimHelper.GetClaimList(new DOC_RC_Helper { DocRc = new DOC_RC_Ref(1001).Entity })[0];
            var xsd = File.ReadAllText(WriteClaim(claim.ToXML())).DeserializeFromXml<Briraria.Delo.Sev.XSD.Claim.Claim>();
            // Returns the message folder, from which Passport reads DocInfo.xml.
            string message = DocumentMessageHelper.MakeDocumentMessage(xsd, Path.Combine(_dir, "out"));
            // Runs while A's store is still current, where the SEV_REPORT row with this ReturnID
            // is then checked.
            DocumentMessageHelper.MarkSendDocumentResult(xsd, Passport(message).Header.ReturnID, null);
            Assert.Contains(EntityHelper.Search(new Query<SEV_REPORT_Entity>()), r => r.ISN_DOC == 1001 && r.RETURN_ID == Passport(message).Header.ReturnID);
            // From here on every query reads B's data. The message folder stays where A wrote it.
            Store.Current = Store.Load(Path.Combine(_dir, "org-b.xml"));
            return message;
        }

        string WriteClaim(string xml) { string path = Path.Combine(_dir, "claim.xml"); File.WriteAllText(path, xml); return path; }

        /// <summary>
        /// Deserializes the file anew on each call, so two calls give separate objects. A task or
        /// approval that is copied is taken from a second call, so adding it never adds an object
        /// already in the list.
        /// </summary>
        static DocumentInfo Passport(string message) =>
            (DocumentInfo)File.ReadAllText(Path.Combine(message, "DocInfo.xml")).DeserializeFromXml(SevSerializer.DocInfoSerializer);

        /// <summary>The card the message became (2001 is the e-mail sample's card).</summary>
        static DOC_RC_Entity Registered() => EntityHelper.Search(new Query<DOC_RC_Entity>()).Single(d => d.ISN_DOC != 2001);

        /// <summary>
        /// Stays in A's store, and the message is never marked sent. A failed send status returns a
        /// mark of an Error event for card 1001 and records it under the passport's ReturnID.
        /// </summary>
        [Fact]
        public void SendStatus_FailureIsRecordedOnTheSendersCard()
        {
            var claim = ClaimHelper.GetClaimList(new DOC_RC_Helper { DocRc = new DOC_RC_Ref(1001).Entity })[0];
            var xsd = File.ReadAllText(WriteClaim(claim.ToXML())).DeserializeFromXml<Briraria.Delo.Sev.XSD.Claim.Claim>();
            var passport = Passport(DocumentMessageHelper.MakeDocumentMessage(xsd, Path.Combine(_dir, "out")));

            var mark = ReportMessageHelper.MarkDocumentSendStatus(passport, false, new System.DateTime(2026, 12, 13, 9, 30, 0));
            Assert.Equal((1001L, (long)REPORT_EVENT_TYPE.Error), (mark.ISN_DOC, mark.ISN_REPORT_EVENT));
            Assert.Contains(EntityHelper.Search(new Query<SEV_REPORT_Entity>()), r => r.ISN_DOC == 1001 && r.ISN_REPORT_EVENT == (long)REPORT_EVENT_TYPE.Error && r.RETURN_ID == passport.Header.ReturnID);
        }

        /// <summary>
        /// IS_HIDDEN != 1 leaves out hidden files such as the registration protocol. Registering
        /// the same folder again throws SevLogicException with SecondReceiving.
        /// </summary>
        [Fact]
        public void DocumentMessage_RegisteredOnceAndTheRepeatRefused()
        {
            string message = SendToB();
            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);

            var doc = Registered();
            Assert.Equal("01-15/7", doc.REF_CORRESP_List.Single().CORRESP_NUM);
            Assert.Equal(2, doc.REF_FILE_List.Count(f => f.IS_HIDDEN != 1));
            Assert.Equal(doc.ISN_DOC, EntityHelper.Search(new Query<SEV_SUBSCRIBE_Entity>()).Single().ISN_DOC);
            var repeat = Assert.Throws<SevLogicException>(() => DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null));
            Assert.Equal((int)SevCollisionCode.SecondReceiving, repeat.Code);
        }

        /// <summary>
        /// With a rule that takes only the pdf extension, the card is left with no visible file.
        /// </summary>
        [Fact]
        public void DocumentRegistration_LeavesOutFilesOfAnExtensionTheRuleDoesNotList()
        {
            string message = SendToB();
            DocumentMessageHelper.RegisterDocument(message, "0.1.", "<ReceiveDocumentRule><ScriptConfig><Document><File Use=\"true\" Extensions=\"pdf\" /></Document></ScriptConfig></ReceiveDocumentRule>", "0.1.", "0.2.", null);

            Assert.DoesNotContain(Registered().REF_FILE_List, f => f.IS_HIDDEN != 1);
        }

        /// <summary>
        /// The message gets a new file (resource 9) and a second task. The task is copied from a
        /// fresh read of the passport under a new UID, TaskID and text.
        /// </summary>
        [Fact]
        public void DocumentUpdate_AddsFileAndTaskAndReportsAPersonNotFound()
        {
            string message = SendToB();
            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);
            var passport = Passport(message);
            File.WriteAllText(Path.Combine(message, "new.txt"), "график");
            passport.Header.ResourceList.Resource.Add(new ResourceInfo { UID = 9, UniqueName = "new.txt" });
            var main = passport.DocumentList.Document.Single(d => d.MainDocument);
            main.File.Add(new DeloFile { UID = "f-new", eTag = "e-new", Description = "График.txt", ResourceID = 9 });
            var task = Passport(message).TaskList.Task.Single();
            task.UID = "t-new";
            task.TaskID = "t2";
            task.Text = "Новое поручение";
            // The executor is an unknown person of the recipient's own organisation. B looks for
            // him among its own staff, does not find him and reports him, so the state is Partial.
            task.Executor[0].Contact.OfficialPerson = new OfficialPerson { FIO = "Неизвестный Н.Н." };
            task.Executor[0].Contact.Organization = passport.Header.Recipient.Contact[0].Organization;
            passport.TaskList.Task.Add(task);
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);

            var result = DocumentMessageHelper.UpdateDocument(message, "0.1.", Rule, "0.1.", "0.2.", Registered().ISN_DOC, null);

            Assert.Equal(SevDocumentUpdateState.Partial, result.State);
            Assert.Equal("Неизвестный Н.Н.", result.OfficialPerson.Single().FIO);
            var doc = Registered();
            Assert.Contains(doc.REF_FILE_List, f => f.DESCRIPTION == "График.txt");
            // The update keeps its protocol as a hidden file, and TASKS_UIDS takes in the new
            // task's UID.
            Assert.Contains(doc.REF_FILE_List, f => f.NAME == "Протокол регистрации.txt" && f.FILESIZE > 0 && f.IS_HIDDEN == 1);
            Assert.Equal(2, EntityHelper.Search(new Query<RESOLUTION_Entity>()).Count);
            Assert.Contains("t-new", EntityHelper.Search(new Query<SEV_SUBSCRIBE_Entity>()).Single().TASKS_UIDS);
        }

        [Fact]
        public void DocumentRegistration_FailingRollsBackTheCardAndTheSubscription()
        {
            string message = SendToB();
            // Without the sender's participant the subscription fails after the card is made.
            var participant = EntityHelper.LoadForEdit<SEV_PARTICIPANT_Entity>(new SEV_PARTICIPANT_Ref(501));
            participant._State = EntityStateEnum.Deleted;
            var changes = new Changes();
            changes.Put(participant);
            changes.Save();

            // After the throw, B must hold no card but 2001 and no subscription, so the card and
            // the subscription are both rolled back.
            Assert.ThrowsAny<System.Exception>(() => DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null));
            Assert.DoesNotContain(EntityHelper.Search(new Query<DOC_RC_Entity>()), d => d.ISN_DOC != 2001);
            Assert.Empty(EntityHelper.Search(new Query<SEV_SUBSCRIBE_Entity>()));
        }

        [Fact]
        public void DocumentRegistration_AnExecutorNotFoundUnderALoggedCollisionIsLeftOut()
        {
            string message = SendToB();
            var changes = new Changes();
            // The collision is saved before registration, so registration reads it. The unknown
            // executor is then left out, and only one reply remains.
            changes.Put(new SEV_COLLISION_Entity { CODE = 37, COLLISION_NAME = "Не найден исполнитель", RESOLVE_TYPE = 4, REASON_NUM = 2 });
            changes.Save();
            var passport = Passport(message);
            // B's executor, not found: code 37 is logged with resolution 4, so no fallback to the chief.
            passport.TaskList.Task.Single().Executor[1].Contact.OfficialPerson = new OfficialPerson { FIO = "Неизвестный Н.Н." };
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);

            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);

            Assert.Single(EntityHelper.Search(new Query<RESOLUTION_Entity>()).Single().REPLY_List);
        }

        [Fact]
        public void DocumentRegistration_ADecimalFieldWithOnlyAMinimumIsTaken()
        {
            string message = SendToB();
            var changes = new Changes();
            // A decimal field with MIN_VAL 1 and no maximum, attached to group 0.1.. The passport
            // names it by its UI_NAME, and the value 5 is stored under the API_NAME SUMMA.
            changes.Put(new AR_DESCRIPT_Entity { ISN_AR_DESCRIPT = 9100, UI_NAME = "Сумма", API_NAME = "SUMMA", AR_TYPE = "decimal", MIN_VAL = 1 });
            changes.Put(new AR_DOCGROUP_Entity { DUE_DOCGROUP = "0.1.", ISN_AR_DESCRIPT = 9100 });
            changes.Save();
            var passport = Passport(message);
            passport.DocumentList.Document.Single(d => d.MainDocument).AdditionalField.Add(new AdditionalField { Name = "Сумма", Type = AdditionalFieldType.Decimal, Value = 5m });
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);

            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);

            Assert.Equal("5", Registered().AR_RC_VALUE_List.Single()["SUMMA"].ToString());
        }

        [Fact]
        public void DocumentUpdate_ASecondUpdateExtendsTheProtocolFile()
        {
            string message = SendToB();
            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);
            // Each round re-reads the passport from the folder, so the second update's message
            // holds both added files. The card still ends up with a single protocol file.
            foreach (int n in new[] { 1, 2 })
            {
                AddFile(message, n);
                DocumentMessageHelper.UpdateDocument(message, "0.1.", Rule, "0.1.", "0.2.", Registered().ISN_DOC, null);
            }

            // The one protocol: the registration's (its collisions) and both updates.
            var protocol = Registered().REF_FILE_List.Single(f => f.NAME == "Протокол регистрации.txt");
            var text = new MemoryStream();
            RefFileHelper.GetContents(protocol, text);
            Assert.Contains("Протокол автоматической регистрации", Encoding.UTF8.GetString(text.ToArray()));
            Assert.Contains("Том1.txt", Encoding.UTF8.GetString(text.ToArray()));
            Assert.Contains("Том2.txt", Encoding.UTF8.GetString(text.ToArray()));
        }

        [Fact]
        public void DocumentUpdate_OnlyNumberChanged_IsWrittenToTheProtocol()
        {
            string message = SendToB();
            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);
            var passport = Passport(message);
            // Only the number changes. The update writes the new number into the protocol.
            passport.DocumentList.Document.Single(d => d.MainDocument).RegistrationInfo.Number = "01-15/8";
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);

            DocumentMessageHelper.UpdateDocument(message, "0.1.", Rule, "0.1.", "0.2.", Registered().ISN_DOC, null);

            var text = new MemoryStream();
            RefFileHelper.GetContents(Registered().REF_FILE_List.Single(f => f.NAME == "Протокол регистрации.txt"), text);
            Assert.Contains("стало «01-15/8", Encoding.UTF8.GetString(text.ToArray()));
        }

        [Fact]
        public void DocumentUpdate_AFileOverTheGroupsCountIsReported()
        {
            string message = SendToB();
            DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null);
            var changes = new Changes();
            // The limit is the current file count plus one. With 3 files the limit is 4, so
            // Том1.txt fits. Том2.txt, the fifth, is reported in DocFileSize, and the state is
            // Partial.
            changes.Put(new DG_FILE_CONSTRAINT_Entity { ISN_CONSTRAINT = 9001, DUE_DOCGROUP = "0.1.", CATEGORY = "DOC_RC", MAX_COUNT = Registered().REF_FILE_List.Count + 1 });
            changes.Save();
            AddFile(message, 1);
            AddFile(message, 2);

            var result = DocumentMessageHelper.UpdateDocument(message, "0.1.", Rule, "0.1.", "0.2.", Registered().ISN_DOC, null);

            Assert.Equal(SevDocumentUpdateState.Partial, result.State);
            Assert.Equal("Том2.txt", result.DocFileSize.Single().Name);
        }

        /// <summary>The message repeated with one more file of the main document, "Том{n}.txt".</summary>
        static void AddFile(string message, int n)
        {
            // Re-reads and rewrites DocInfo.xml, so calls add up. For n = 1 and 2 the resources
            // are 11 and 12, with file UID and eTag f1/e1 and f2/e2.
            var passport = Passport(message);
            File.WriteAllText(Path.Combine(message, $"f{n}.txt"), "том " + n);
            passport.Header.ResourceList.Resource.Add(new ResourceInfo { UID = 10 + n, UniqueName = $"f{n}.txt" });
            passport.DocumentList.Document.Single(d => d.MainDocument).File.Add(new DeloFile { UID = $"f{n}", eTag = $"e{n}", Description = $"Том{n}.txt", ResourceID = 10 + n });
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);
        }

        /// <summary>A's claim of project 1100 for B's visa (row 1101), as the host reads it back.</summary>
        static ProjectClaim ProjectClaimToB() =>
            ClaimHelper.GetClaimList(new PRJ_RC_Helper { PrjRc = new PRJ_RC_Ref(1100).Entity })
                .Select(c => c.ToXML().DeserializeFromXml<ProjectClaim>())
                .Single(c => c.VisaSignList.Single().ISN_PRJ_VISA_SIGN == 1101);

        /// <summary>A builds the message of project 1100 for B and marks it sent; B's data is loaded.</summary>
        string SendProjectToB()
        {
            var claim = ProjectClaimToB();
            string message = DocumentMessageHelper.MakeProjectMessage(claim, Path.Combine(_dir, "out-p"));
            DocumentMessageHelper.MarkSendProjectResult(claim, Passport(message).Header.ReturnID, null);
            Store.Current = Store.Load(Path.Combine(_dir, "org-b.xml"));
            return message;
        }

        /// <summary>
        /// Read on each access from receive-prj.xml in this test's data copy.
        /// </summary>
        string PrjRule => File.ReadAllText(Path.Combine(_dir, "receive-prj.xml"));

        static PRJ_RC_Entity Project() => EntityHelper.Search(new Query<PRJ_RC_Entity>()).Single();

        /// <summary>
        /// In A's store, SEV_ASSOCIATION maps the approval UIDs to ISN#1101 and ISN#1102, visa
        /// first. The main document's single file is a 123-byte resource.
        /// </summary>
        [Fact]
        public void ProjectMessage_CarriesTheApprovalsUnderTheirUidsAndTheFile()
        {
            string message = DocumentMessageHelper.MakeProjectMessage(ProjectClaimToB(), Path.Combine(_dir, "out-p"));

            var passport = Passport(message);
            var main = passport.DocumentList.Document.Single(d => d.MainDocument);
            var rows = EntityHelper.Search(new Query<SEV_ASSOCIATION_Entity>()).Where(a => a.OBJECT_NAME == "PRJ_VISA_SIGN").ToDictionary(a => a.GLOBAL_ID, a => a.OBJECT_ID);
            Assert.Equal(new[] { "ISN#1101", "ISN#1102" }, main.Approval.Select(a => rows[a.UID]));
            Assert.Equal(new[] { ApprovalKind.Visa, ApprovalKind.Sign }, main.Approval.Select(a => a.Kind));
            var resource = passport.Header.ResourceList.Resource.Single(r => r.UID == main.File.Single().ResourceID);
            Assert.Equal(123, new FileInfo(Path.Combine(message, resource.UniqueName)).Length);
        }

        /// <summary>
        /// No transaction may stay open, whether row 1101 gets "r-1" or the claim names row 9999.
        /// In the second case nothing is written, and the only report row keeps "r-1".
        /// </summary>
        [Fact]
        public void ProjectSendMark_RecordsTheReturnIdAndLeavesNoTransactionOpen()
        {
            var claim = ProjectClaimToB();
            DocumentMessageHelper.MarkSendProjectResult(claim, "r-1", null);
            Assert.False(WorkContext.Current.Head.InDbTran);
            Assert.Equal("r-1", new SEV_ASSOCIATION_Ref("ISN#1101", "PRJ_VISA_SIGN.RETURN_ID").Entity.GLOBAL_ID);

            // A claim that names no row of the project records nothing, and closes its transaction too.
            claim.VisaSignList.Single().ISN_PRJ_VISA_SIGN = 9999;
            DocumentMessageHelper.MarkSendProjectResult(claim, "r-2", null);
            Assert.False(WorkContext.Current.Head.InDbTran);
            Assert.Equal("r-1", EntityHelper.Search(new Query<SEV_REPORT_Entity>()).Single().RETURN_ID);
        }

        /// <summary>
        /// B registers a visa row, then a sign row, the first for "0.1.1.". The project
        /// subscription lists the approval UIDs joined by commas in passport order. A second
        /// registration is refused.
        /// </summary>
        [Fact]
        public void ProjectMessage_RegisteredOnceWithItsApprovalsAndSubscription()
        {
            string message = SendProjectToB();
            DocumentMessageHelper.RegisterProject(message, "0.3.", PrjRule, "0.1.", "0.2.");

            var prj = Project();
            Assert.Equal(new[] { (int)ApprovalKind.Visa, (int)ApprovalKind.Sign }, prj.PRJ_VISA_SIGN_List.Select(v => v.KIND));
            Assert.Equal("0.1.1.", prj.PRJ_VISA_SIGN_List[0].DUE_PERSON);
            var subscription = EntityHelper.Search(new Query<SEV_SUBSCRIBE_Entity>()).Single();
            Assert.Equal((prj.ISN_PRJ, (int)DocKind.Project), (subscription.ISN_DOC, subscription.KIND_DOC));
            var approvals = Passport(message).DocumentList.Document.Single(d => d.MainDocument).Approval;
            Assert.Equal(string.Join(",", approvals.Select(a => a.UID)), subscription.VISA_SIGN_UIDS);
            var repeat = Assert.Throws<SevLogicException>(() => DocumentMessageHelper.RegisterProject(message, "0.3.", PrjRule, "0.1.", "0.2."));
            Assert.Equal((int)SevCollisionCode.SecondReceiving, repeat.Code);
        }

        /// <summary>B registers the project, then its message comes again with a new visa of A's
        /// lawyer ("a-new"), changed by <paramref name="edit"/>.</summary>
        string ProjectWithNewVisa(System.Action<DocumentInfo, Approval> edit = null)
        {
            // Registers first, then copies the first approval from a second read of the passport.
            // The copy gets the UID "a-new" and the first writer's contact. The edit runs before
            // the passport is written back.
            string message = SendProjectToB();
            DocumentMessageHelper.RegisterProject(message, "0.3.", PrjRule, "0.1.", "0.2.");
            var passport = Passport(message);
            var main = passport.DocumentList.Document.Single(d => d.MainDocument);
            var visa = Passport(message).DocumentList.Document.Single(d => d.MainDocument).Approval[0];
            visa.UID = "a-new";
            visa.Contact = main.Writer[0].Contact; // A's lawyer
            main.Approval.Add(visa);
            edit?.Invoke(passport, visa);
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);
            return message;
        }

        /// <summary>
        /// A third row is added, the state is Full and ",a-new" is appended to the subscription's
        /// UID list.
        /// </summary>
        [Fact]
        public void ProjectUpdate_AddsANewApproverAndReportsItApplied()
        {
            string message = ProjectWithNewVisa();

            var result = DocumentMessageHelper.UpdateProject(message, PrjRule, "0.1.", "0.2.", Project().ISN_PRJ, null);

            Assert.Equal(SevDocumentUpdateState.Full, result.State);
            Assert.Equal(3, Project().PRJ_VISA_SIGN_List.Count);
            Assert.EndsWith(",a-new", EntityHelper.Search(new Query<SEV_SUBSCRIBE_Entity>()).Single().VISA_SIGN_UIDS);
        }

        [Fact]
        public void ProjectUpdate_AVisaOnBehalfOfTheOwnOrganisationNamesTheRepresentative()
        {
            // The visa is given on behalf of B's own organisation. A Visa Use="None" setting is
            // inserted after the rule's ScriptConfig tag; Replace leaves the rule as it is when
            // the tag is absent.
            string message = ProjectWithNewVisa((passport, visa) => visa.ParentContact = new Contact { Organization = passport.Header.Recipient.Contact[0].Organization });
            string rule = PrjRule.Replace("<ScriptConfig>", "<ScriptConfig><Project><Visa Use=\"None\" /></Project>");

            Assert.Equal(SevDocumentUpdateState.Full, DocumentMessageHelper.UpdateProject(message, rule, "0.1.", "0.2.", Project().ISN_PRJ, null).State);
            Assert.Equal("0.1.1.", Project().PRJ_VISA_SIGN_List.Single(v => v.DUE_PERSON_PARENT != null).DUE_PERSON_PARENT);
        }

        [Fact]
        public void ProjectUpdate_TheSignatureOfANewVisasFileIsReadFromTheMessage()
        {
            // The visa's file (resource 5) has a signature (resource 6). Their contents are
            // written after the passport and before UpdateProject reads them.
            string message = ProjectWithNewVisa((passport, visa) =>
            {
                passport.Header.ResourceList.Resource.Add(new ResourceInfo { UID = 5, UniqueName = "visa.txt" });
                passport.Header.ResourceList.Resource.Add(new ResourceInfo { UID = 6, UniqueName = "visa.sig" });
                visa.File.Add(new DeloFile { UID = "f-visa", Description = "Виза.txt", ResourceID = 5, EDS = { new EDS { ResourceID = 6 } } });
            });
            File.WriteAllText(Path.Combine(message, "visa.txt"), "виза");
            File.WriteAllText(Path.Combine(message, "visa.sig"), "подпись");

            DocumentMessageHelper.UpdateProject(message, PrjRule, "0.1.", "0.2.", Project().ISN_PRJ, null);

            var eds = EntityHelper.Search(new Query<REF_FILE_EDS_Entity>()).Single();
            Assert.Equal("подпись", Encoding.UTF8.GetString(Store.Current.GetFile("REF_FILE_EDS", eds.ISN_REF_FILE_EDS)));
        }

        [Fact]
        public void ProjectUpdate_AChangedApprovalIsWrittenOnce()
        {
            string message = SendProjectToB();
            DocumentMessageHelper.RegisterProject(message, "0.3.", PrjRule, "0.1.", "0.2.");
            var passport = Passport(message);
            var visa = passport.DocumentList.Document.Single(d => d.MainDocument).Approval[0];
            // Changing the date and texts is applied once. The first update gives Full, and
            // repeating the same message gives None.
            visa.SignDate = new System.DateTime(2026, 12, 14);
            visa.MainInfo = "Согласовано";
            visa.AddInfo = "Без замечаний";
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);

            Assert.Equal(SevDocumentUpdateState.Full, DocumentMessageHelper.UpdateProject(message, PrjRule, "0.1.", "0.2.", Project().ISN_PRJ, null).State);
            Assert.Equal(SevDocumentUpdateState.None, DocumentMessageHelper.UpdateProject(message, PrjRule, "0.1.", "0.2.", Project().ISN_PRJ, null).State);

            var row = Project().PRJ_VISA_SIGN_List.Single(v => v.KIND == (int)ApprovalKind.Visa);
            Assert.Equal(1L, row.ISN_VISA_TYPE);
            Assert.Equal("Без замечаний", row.REP_TEXT);
        }
    }
}
