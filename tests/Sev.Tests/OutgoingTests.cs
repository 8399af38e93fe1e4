/*
 * Tests the outgoing side of the exchange: claims built from a document card or a project card,
 * the passport and files that ExportBuilder writes, and matching an incoming passport to a receive
 * rule. xUnit creates a new instance for each test, so the _dir initializer calls Data.Load again
 * before every test. _dir is the directory Data.Load returns, and it holds both the source files
 * and the "out" folder. Card and Export are shared helpers. Export reads the written DocInfo.xml
 * back, so assertions check what was actually serialised rather than the in-memory passport.
 */
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Xunit;

namespace Sev.Tests
{
    public class OutgoingTests
    {
        readonly string _dir = Data.Load();

        /// <summary>
        /// Loads the card for editing and wraps it in the helper type that ClaimHelper takes; a
        /// test calls it again after sending to see the card as saved.
        /// </summary>
        static DOC_RC_Helper Card(long isn) => new DOC_RC_Helper { DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(new DOC_RC_Ref(isn)) };

        static DocumentInfo Export(string outDir, DOC_RC_Entity doc)
        {
            // The steps run in order: Export gathers the card into the passport,
            // ExportFileContents writes its files into outDir (which is created first), and Save
            // writes DocInfo.xml, the name given to the constructor, which is then read back.
            var exporter = new ExportBuilder(new DocumentInfo(), "DocInfo.xml", 8);
            exporter.Export(doc);
            Directory.CreateDirectory(outDir);
            exporter.ExportFileContents(outDir);
            exporter.Save(outDir, SevSerializer.DocInfoSerializer);
            return (DocumentInfo)File.ReadAllText(Path.Combine(outDir, "DocInfo.xml")).DeserializeFromXml(SevSerializer.DocInfoSerializer);
        }

        [Fact]
        public void DocumentClaims_OnePerParticipantQueuedAndMarked()
        {
            var helper = Card(1001);
            var claims = ClaimHelper.GetClaimList(helper);
            // Participants 0.2. and 0.3. each get one claim, in that order, and each claim has a
            // single recipient.
            Assert.Equal(new[] { "0.2.", "0.3." }, claims.Select(c => c.Recipients.Single().DUE_ORGANIZ));
            // The resolution goes only to the organisation of one of its executors.
            Assert.Equal(new[] { 1007L }, claims[0].Tasks.Select(t => t.ISN_RESOLUTION));
            // The second participant's claim has no resolution task.
            Assert.Empty(claims[1].Tasks);

            // Sending writes one .claim file per claim under the Claims folder and sets ISN_REESTR
            // to -3 on every send record of the card.
            ClaimHelper.SendClaim(claims, helper);

            Assert.Equal(2, Directory.GetFiles(Path.Combine(SevConfigHelper.GetDirectory(), "Claims"), "*.claim", SearchOption.AllDirectories).Length);
            Assert.All(new DOC_RC_Ref(1001).Entity.REF_SEND_List, rs => Assert.Equal(-3, rs.ISN_REESTR));
            // The card is loaded again because helper still holds its state from before sending;
            // after sending it yields no claims.
            Assert.Empty(ClaimHelper.GetClaimList(Card(1001)));
        }

        [Fact]
        public void DocumentClaim_LeavesOutWhatItIsToldTo()
        {
            var claim = ClaimHelper.GetClaimList(Card(1001))[0];
            // By default the first claim carries link 1009 and resolution 1007.
            Assert.Contains("ISN_REF_LINK=\"1009\"", claim.ToXML());
            Assert.Contains("ISN_RESOLUTION=\"1007\"", claim.ToXML());

            // Setting the three DontInclude flags drops links and resolutions from the XML. Every
            // subscription is then written without Include="true", even Reception, which is
            // switched on here.
            claim.DontIncludeLinks = claim.DontIncludeResolutions = claim.DontIncludeSubscriptions = true;
            claim.Subscriptions.Reception.Include = true;
            string xml = claim.ToXML();
            Assert.DoesNotContain("ISN_REF_LINK", xml);
            Assert.DoesNotContain("ISN_RESOLUTION", xml);
            // Only the text from "<Subscriptions" onward is searched, so an Include attribute
            // elsewhere in the claim does not count.
            Assert.DoesNotContain("Include=\"true\"", xml.Substring(xml.IndexOf("<Subscriptions")));
        }

        [Fact]
        public void ProjectClaims_OnePerParticipantWithItsVisaOrSign()
        {
            var claims = ClaimHelper.GetClaimList(new PRJ_RC_Helper { PrjRc = new PRJ_RC_Ref(1100).Entity });
            // Project 1100 has visa/sign entries 1101 and 1102. Each becomes the single recipient
            // of its own claim, and the second claim's XML names VisaSign 1102.
            Assert.Equal(new[] { 1101L, 1102L }, claims.Select(c => c.Recipients.Single().ISN_PRJ_VISA_SIGN));
            Assert.Contains("<VisaSign ISN_PRJ_VISA_SIGN=\"1102\" />", claims[1].ToXML());
        }

        [Fact]
        public void Export_WritesThePassportAndTheFiles()
        {
            string outDir = Path.Combine(_dir, "out");
            var passport = Export(outDir, new DOC_RC_Ref(1001).Entity);

            // The main document keeps its registration number and both files. The single task
            // keeps its text, and letter.txt from files-a is written as "Письмо[1].txt" with the
            // same contents.
            var main = passport.DocumentList.Document.Single(d => d.MainDocument);
            Assert.Equal("01-15/7", main.RegistrationInfo.Number);
            Assert.Equal(2, main.File.Count);
            Assert.Equal("Подготовить договор поставки", passport.TaskList.Task.Single().Text);
            Assert.Equal(File.ReadAllText(Path.Combine(_dir, "files-a", "letter.txt")), File.ReadAllText(Path.Combine(outDir, "Письмо[1].txt")));
        }

        [Fact]
        public void Export_LeavesOutAFileAndALinkedCardTheUserMayNotRead()
        {
            // SECURLEVEL is raised to 2 on file 1006 and on linked card 1010, and both are saved
            // in one Changes batch before exporting.
            var file = EntityHelper.LoadForEdit<REF_FILE_Entity>(new REF_FILE_Ref(1006));
            file.SECURLEVEL = 2;
            var linked = EntityHelper.LoadForEdit<DOC_RC_Entity>(new DOC_RC_Ref(1010));
            linked.SECURLEVEL = 2;
            var changes = new Changes();
            changes.Put(file);
            changes.Put(linked);
            changes.Save();

            var documents = Export(Path.Combine(_dir, "out"), new DOC_RC_Ref(1001).Entity).DocumentList.Document;
            // Only file 1005 remains on the main document. Card 1010 is still listed but has no
            // RegistrationInfo.
            Assert.Equal(new[] { "1005" }, documents.Single(d => d.MainDocument).File.Select(f => f.LID));
            Assert.Null(documents.Single(d => d.LID == "1010").RegistrationInfo);
        }

        [Fact]
        public void Export_OneBuilderTakesAProjectLinkedToACardThenTheCardsResolutionThenTheCardOnce()
        {
            var changes = new Changes();
            // Link 9001 from project 1100 to card 1001 is saved first, so the project export
            // reaches the card.
            changes.Put(new REF_LINK_Entity { ISN_REF_LINK = 9001, ISN_REF_DOC = 1100, ISN_LINKED_DOC = 1001, KIND_LINKED_DOC = KIND_DOC.OUTGOING, ISN_CLLINK = 1 });
            changes.Save();
            var info = new DocumentInfo();
            var exporter = new ExportBuilder(info, "DocInfo.xml", 8);
            exporter.Export(new PRJ_RC_Ref(1100).Entity);
            exporter.Export(new RESOLUTION_Ref(1007).Entity);
            // Exporting the project, then resolution 1007, then card 1001 through one builder
            // leaves exactly one entry with LID 1001, since Single would throw on a duplicate.
            // That entry is marked as the main document.
            exporter.Export(new DOC_RC_Ref(1001).Entity);
            Assert.True(info.DocumentList.Document.Single(d => d.LID == "1001").MainDocument);
        }

        [Fact]
        public void ReceiveRule_MatchesTheGroupByItsEtalonAndNamesTheUnknownAddressee()
        {
            // Organisation B's data is loaded. The passport is the one in msg-a-to-b, and branch
            // is the department link of organisation 0.1.
            Data.Load("org-b.xml");
            var passport = (DocumentInfo)File.ReadAllText(Path.Combine(_dir, "msg-a-to-b", "DocInfo.xml")).DeserializeFromXml(SevSerializer.DocInfoSerializer);
            var branch = ClassifHelper.GetDepartmentLinkFromOrganization("0.1.");

            // For participant 501 the passport matches rule 902. Addressees that cannot be
            // resolved come back in notFound, here one official person.
            var rule = RuleHelper.ReceiveDocumentRule(new SEV_PARTICIPANT_Ref(501), passport, branch, (int)SevOutService.ServiceType.ReceiveDocument, out var notFound);
            Assert.Equal(902, rule.ISN_LCLASSIF);
            Assert.Equal("Иванова Н.Н.", notFound.Single().OfficialPerson.FIO);

            // The etalon "Письм*" has to match the whole type name, not a part of it.
            foreach (string name in new[] { "Приказы", "Ответ на письмо" })
            {
                // Each name is set as the main document's group name, and neither may match any
                // rule.
                passport.DocumentList.Document.Single(d => d.MainDocument).Group.Name = name;
                Assert.Null(RuleHelper.ReceiveDocumentRule(new SEV_PARTICIPANT_Ref(501), passport, branch, (int)SevOutService.ServiceType.ReceiveDocument, out _));
            }
        }
    }
}
