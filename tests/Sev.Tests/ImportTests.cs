/*
 * Exports card 1001 or project 1100 of organisation A into a passport and a folder of files. The
 * main document may then be edited before the package is imported back into A's own store, where
 * its local ids name A's classifiers. Import runs inside a database transaction. Created then
 * takes the new entity as the one with the highest key.
 */
using System;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Exceptions;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Xunit;

namespace Sev.Tests
{
    /// <summary>A package written by the export of organisation A is imported back into A
    /// (the import finds classifiers by the package's local ids, those of the system that wrote it).</summary>
    public class ImportTests
    {
        /// <summary>
        /// Points to the pkg subfolder of a fresh data copy with org-a.xml loaded.
        /// </summary>
        readonly string _dir = Path.Combine(Data.Load(), "pkg");

        /// <summary>
        /// The edit runs after export and before import. Single needs exactly one main document to
        /// pick, so an edit may safely clear MainDocument. GetResourceContent gives an exported
        /// file's path, or null when the file is absent. Changes are saved before Commit, and any
        /// failure rolls back and rethrows, so a failed import leaves no card.
        /// </summary>
        ImportBuilder Import(string what, Action<Document> edit = null)
        {
            var info = new DocumentInfo();
            var exporter = new ExportBuilder(info, "DocInfo.xml", 8);
            if (what == "prj") exporter.Export(new PRJ_RC_Ref(1100).Entity); else exporter.Export(new DOC_RC_Ref(1001).Entity);
            Directory.CreateDirectory(_dir);
            exporter.ExportFileContents(_dir);
            edit?.Invoke(info.DocumentList.Document.Single(d => d.MainDocument));
            var request = new RequestContextBase();
            var importer = new ImportBuilder(request) { Passport = info, GetResourceContent = n => File.Exists(Path.Combine(_dir, n)) ? Path.Combine(_dir, n) : null };
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try { importer.Import(); request.Changes.Save(); head.Commit(); }
            catch { head.Rollback(); throw; }
            return importer;
        }

        /// <summary>
        /// Relies on the new entity having the largest key of its type. Last throws when there is
        /// none.
        /// </summary>
        static T Created<T>(Func<T, long> key) where T : EntityBase => EntityHelper.Search<T>(new SearchArguments()).OrderBy(key).Last();

        /// <summary>
        /// The card comes back outgoing, with its number, one signer and two recipients. Its two
        /// files, in list order, are 198 and 127 bytes. Its resolution has replies for "0.2.1." and
        /// "C.204.".
        /// </summary>
        [Fact]
        public void Import_CreatedDocumentBecomesOutgoingCardWithSignerFilesAndTask()
        {
            Import("doc");

            var card = Created<DOC_RC_Entity>(d => d.ISN_DOC);
            Assert.Equal(KIND_DOC.OUTGOING, card.KIND_DOC);
            Assert.Equal("01-15/7", card.FREE_NUM);
            Assert.Equal("0.1.1.", card.DOC_SIGN_List.Single().DUE_PERSON);
            Assert.Equal(2, card.REF_SEND_List.Count);
            Assert.Equal(new[] { 198, 127 }, card.REF_FILE_List.Select(f => Store.Current.GetFile("REF_FILE", f.ISN_REF_FILE).Length));
            var task = new Query<RESOLUTION_Entity>();
            task.SetCriterion(r => r.ISN_REF_DOC, card.ISN_DOC);
            var res = task.Search().Single();
            Assert.Equal("0.1.1.", res.DUE);
            Assert.Equal(new[] { "0.2.1.", "C.204." }, res.REPLY_List.Select(r => r.DUE).OrderBy(d => d));
        }

        /// <summary>
        /// Marking the document incoming in group "0.2.", with the addressee's contact as author,
        /// gives an incoming card. Its correspondent is "0.2." and carries the exported number.
        /// </summary>
        [Fact]
        public void Import_IncomingDocumentBecomesIncomingCardWithCorrespondent()
        {
            Import("doc", d =>
            {
                d.Type = DocumentType.Incoming;
                d.Group.LID = "0.2.";
                d.Author[0].Contact = d.Addressee[0].Contact;
            });

            var card = Created<DOC_RC_Entity>(d => d.ISN_DOC);
            Assert.Equal(KIND_DOC.INCOMING, card.KIND_DOC);
            Assert.Equal("0.2.", card.REF_CORRESP_List.Single().DUE_ORGANIZ);
            Assert.Equal("01-15/7", card.REF_CORRESP_List.Single().CORRESP_NUM);
            Assert.Equal(2, card.REF_FILE_List.Count);
        }

        /// <summary>
        /// The project gets a new key and CURRENT_FLAG 1. Its visa and sign rows match project
        /// 1100's as (KIND, DUE_PERSON) pairs in any order.
        /// </summary>
        [Fact]
        public void Import_ProjectWithVisaAndSignRows()
        {
            Import("prj");

            var prj = Created<PRJ_RC_Entity>(p => p.ISN_PRJ);
            Assert.NotEqual(1100, prj.ISN_PRJ);
            Assert.Equal(1, prj.CURRENT_FLAG);
            Assert.Equal(new PRJ_RC_Ref(1100).Entity.PRJ_VISA_SIGN_List.Select(v => (v.KIND, v.DUE_PERSON)).OrderBy(v => v),
                prj.PRJ_VISA_SIGN_List.Select(v => (v.KIND, v.DUE_PERSON)).OrderBy(v => v));
        }

        /// <summary>
        /// Import's rollback is what keeps the card count unchanged after the LogicException.
        /// </summary>
        [Fact]
        public void Import_WithoutMainDocumentFailsAndCreatesNothing()
        {
            int cards = EntityHelper.Search<DOC_RC_Entity>(new SearchArguments()).Count;
            var error = Assert.Throws<LogicException>(() => Import("doc", d => d.MainDocument = false));
            Assert.Contains("Невозможно определить загружаемый документ.", error.Message);
            Assert.Equal(cards, EntityHelper.Search<DOC_RC_Entity>(new SearchArguments()).Count);
        }

        /// <summary>
        /// An unknown rubric does not stop the import. It is written to the collision log, and the
        /// card gets no rubric.
        /// </summary>
        [Fact]
        public void Import_UnknownRubricIsOnlyLogged()
        {
            var importer = Import("doc", d => d.Rubric.Add(new Rubric { Name = "Нет такой рубрики" }));

            Assert.Contains("Не найдена рубрика по значениям элемента Document/Rubric.", importer.GetCollisionLog());
            Assert.Empty(Created<DOC_RC_Entity>(d => d.ISN_DOC).REF_RUBRIC_List);
        }
    }
}
