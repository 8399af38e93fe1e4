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
    public class MessageTests
    {
        readonly string _dir = Data.Load();
        const string Rule = "<ReceiveDocumentRule />";

        /// <summary>A builds the message of card 1001 for B and marks it sent; B's data is loaded.</summary>
        string SendToB()
        {
            var claim = ClaimHelper.GetClaimList(new DOC_RC_Helper { DocRc = new DOC_RC_Ref(1001).Entity })[0];
            var xsd = File.ReadAllText(WriteClaim(claim.ToXML())).DeserializeFromXml<Briraria.Delo.Sev.XSD.Claim.Claim>();
            string message = DocumentMessageHelper.MakeDocumentMessage(xsd, Path.Combine(_dir, "out"));
            DocumentMessageHelper.MarkSendDocumentResult(xsd, Passport(message).Header.ReturnID, null);
            Assert.Contains(EntityHelper.Search(new Query<SEV_REPORT_Entity>()), r => r.ISN_DOC == 1001 && r.RETURN_ID == Passport(message).Header.ReturnID);
            Store.Current = Store.Load(Path.Combine(_dir, "org-b.xml"));
            return message;
        }

        string WriteClaim(string xml) { string path = Path.Combine(_dir, "claim.xml"); File.WriteAllText(path, xml); return path; }

        static DocumentInfo Passport(string message) =>
            (DocumentInfo)File.ReadAllText(Path.Combine(message, "DocInfo.xml")).DeserializeFromXml(SevSerializer.DocInfoSerializer);

        static DOC_RC_Entity Registered() => EntityHelper.Search(new Query<DOC_RC_Entity>()).Single();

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
            Assert.Equal(12, repeat.Code);
        }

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
            task.Executor[0].Contact.OfficialPerson = new OfficialPerson { FIO = "Неизвестный Н.Н." };
            task.Executor[0].Contact.Organization = passport.Header.Recipient.Contact[0].Organization;
            passport.TaskList.Task.Add(task);
            XmlSerializationHelper.SerializeToFile(passport, Path.Combine(message, "DocInfo.xml"), SevSerializer.DocInfoSerializer);

            var result = DocumentMessageHelper.UpdateDocument(message, "0.1.", Rule, "0.1.", "0.2.", Registered().ISN_DOC, null);

            Assert.Equal(SevDocumentUpdateState.Partial, result.State);
            Assert.Equal("Неизвестный Н.Н.", result.OfficialPerson.Single().FIO);
            var doc = Registered();
            Assert.Contains(doc.REF_FILE_List, f => f.DESCRIPTION == "График.txt");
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

            Assert.ThrowsAny<System.Exception>(() => DocumentMessageHelper.RegisterDocument(message, "0.1.", Rule, "0.1.", "0.2.", null));
            Assert.Empty(EntityHelper.Search(new Query<DOC_RC_Entity>()));
            Assert.Empty(EntityHelper.Search(new Query<SEV_SUBSCRIBE_Entity>()));
        }
    }
}
