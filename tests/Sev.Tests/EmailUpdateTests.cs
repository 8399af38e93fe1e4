/*
 * Tests updating card 2001 of organisation B from its repeated e-mail message 2003, whose passport
 * is stored as reference file 2004. xUnit builds a new instance for each test, so the field
 * initializer gives every test its own copy of the sample data, with org-b.xml in Store.Current. A
 * test edits the passport text with EditPassport, sometimes after one Update that stands for an
 * earlier arrival. It then runs Update and checks the state, the report, the resolutions and the
 * card's files.
 */
using System.IO;
using System.Linq;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Email;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Xunit;

namespace Sev.Tests
{
    /// <summary>B's card 2001 and the repeated e-mail message 2003 of the sample data.</summary>
    public class EmailUpdateTests
    {
        /// <summary>
        /// Sets Store.Current, which every static helper here reads. The assembly disables test
        /// parallelization, so no two tests share that store at once.
        /// </summary>
        readonly string _dir = Data.Load("org-b.xml");

        static EmailDocumentUpdateResult Update()
        {
            using (var helper = new EmailDocumentUpdateHelper(2001, 2003, "0.1.", 0))
                return helper.Update();
        }

        /// <summary>
        /// Sorting by key fixes the order of the array. The new-version test expects the original
        /// text first.
        /// </summary>
        static RESOLUTION_Entity[] Resolutions() =>
            EntityHelper.Search(new Query<RESOLUTION_Entity>()).OrderBy(r => r.ISN_RESOLUTION).ToArray();

        /// <summary>The message repeated with another resolution text.</summary>
        static void ChangeText() => EditPassport("Подготовить ответ по поставке", "Подготовить ответ до 10.12");

        /// <summary>
        /// Loads file 2004 into memory, replaces text in its UTF-8 form and writes it back, so the
        /// next Update reads the edited message. String.Replace changes every occurrence and
        /// returns the text unchanged when from is absent, so a mistyped fragment silently edits
        /// nothing.
        /// </summary>
        static void EditPassport(string from, string to)
        {
            var passport = new REF_FILE_Ref(2004).Entity;
            var text = new MemoryStream();
            RefFileHelper.GetContents(passport, text);
            string xml = Encoding.UTF8.GetString(text.ToArray()).Replace(from, to);
            RefFileHelper.SetContents(passport, new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        /// <summary>
        /// In the unedited sample, Орлов П.П. of Отдел снабжения is not found. The state is
        /// therefore Partial and he is the one person reported, yet the resolution, its reply and
        /// the file are still added to card 2001.
        /// </summary>
        [Fact]
        public void EmailUpdate_AddsResolutionWithExecutorAndFile_AndReportsMissingPerson()
        {
            var result = Update();

            Assert.Equal(EmailDocumentUpdateState.Partial, result.State);
            Assert.Equal("Орлов П.П.", result.OfficialPerson.Single().Name);
            // The expected text is converted to Environment.NewLine, so this holds on any platform
            // when the report breaks lines that way.
            Assert.Contains("Не найдены в справочнике подразделений:\r\nОтдел снабжения - Орлов П.П.".Replace("\r\n", System.Environment.NewLine), result.GetReport());
            var res = Resolutions().Single();
            Assert.Equal(2001, res.ISN_REF_DOC);
            Assert.Equal("0.1.1.", res.DUE);
            Assert.Equal("0.1.2.", res.REPLY_List.Single().DUE);
            Assert.Contains(new DOC_RC_Ref(2001).Entity.REF_FILE_List, f => f.DESCRIPTION == "График поставки.txt" && f.FILESIZE > 0);
        }

        /// <summary>
        /// The order matters. The reply text is saved before the message changes, so the second
        /// update meets a resolution that already has a report. It keeps that resolution and adds
        /// the new text as a second one, carrying the automatic-editing protocol.
        /// </summary>
        [Fact]
        public void EmailUpdate_ChangedResolutionWithReport_IsAddedAsNewVersion()
        {
            Update();
            var res = EntityHelper.LoadForEdit<RESOLUTION_Entity>(Resolutions().Single().Ref);
            res.REPLY_List.Single().REPLY_TEXT = "Ответ подготовлен";
            var changes = new Changes();
            changes.Put(res);
            changes.Save();
            ChangeText();

            Update();

            var all = Resolutions();
            Assert.Equal(new[] { "Подготовить ответ по поставке", "Подготовить ответ до 10.12" }, all.Select(r => r.RESOLUTION_TEXT));
            Assert.Contains(all[1].REF_FILE_List, f => f.DESCRIPTION == "Протокол автоматического редактирования");
        }

        /// <summary>
        /// Without a saved reply text, the same change rewrites the one resolution. The state stays
        /// Partial because Орлов П.П. is still missing.
        /// </summary>
        [Fact]
        public void EmailUpdate_ChangedResolutionWithoutReport_IsEditedInPlace()
        {
            Update();
            ChangeText();

            Assert.Equal(EmailDocumentUpdateState.Partial, Update().State);

            Assert.Equal("Подготовить ответ до 10.12", Resolutions().Single().RESOLUTION_TEXT);
        }
    
        /// <summary>
        /// A person who is not found is named as name and post joined by " - ". Without Official,
        /// the report gives the name followed by a comma.
        /// </summary>
        [Theory]
        [InlineData("<Name>Смирнов С.С.</Name><Official><Post>Инженер</Post></Official>", "Смирнов С.С. - Инженер")]
        [InlineData("<Name>Смирнов С.С.</Name>", "Смирнов С.С.,")] // no Official in the passport
        public void EmailUpdate_AddresseeNotFound_IsNamedInTheReport(string addressee, string named)
        {
            EditPassport("<Addressee><Name>Белова А.А.</Name></Addressee>", "<Addressee>" + addressee + "</Addressee>");

            Assert.Contains(named, Update().GetReport());
        }

        /// <summary>
        /// Putting Кузнецов К.К. in place of Орлов П.П. leaves nobody unfound, so the second update
        /// can be Full. The Responsible flag is then removed from every executor and set on
        /// Кузнецов's alone.
        /// </summary>
        [Fact]
        public void EmailUpdate_ResponsibleExecutorMoved_LeavesTheOneThePassportNames()
        {
            EditPassport("<Name>Орлов П.П.</Name><Official><Department>Отдел снабжения</Department></Official>", "<Name>Кузнецов К.К.</Name>");
            Update();
            EditPassport("<Executor Responsible=\"true\">", "<Executor>");
            EditPassport("<Executor><OfficialPerson><Name>Кузнецов", "<Executor Responsible=\"true\"><OfficialPerson><Name>Кузнецов");

            Assert.Equal(EmailDocumentUpdateState.Full, Update().State);

            Assert.Equal("0.1.1.", Resolutions().Single().REPLY_List.Single(r => r.MAIN_FLAG == 1).DUE);
        }

        /// <summary>
        /// Once every person is found, changing only the number still gives Full. The change is
        /// written to the card's "Протокол регистрации" file.
        /// </summary>
        [Fact]
        public void EmailUpdate_OnlyNumberChanged_IsWrittenToTheProtocol()
        {
            EditPassport("<Name>Орлов П.П.</Name><Official><Department>Отдел снабжения</Department></Official>", "<Name>Кузнецов К.К.</Name>");
            Update();
            EditPassport("01-15/5-1", "01-15/5-2");

            Assert.Equal(EmailDocumentUpdateState.Full, Update().State);

            var protocol = new DOC_RC_Ref(2001).Entity.REF_FILE_List.Single(f => f.DESCRIPTION == "Протокол регистрации");
            var text = new MemoryStream();
            RefFileHelper.GetContents(protocol, text);
            Assert.Contains("стало «01-15/5-2 от 26/11/2026»", Encoding.UTF8.GetString(text.ToArray()));
        }

        /// <summary>
        /// Each row breaks the passport one way: an element the schema rejects, no resolution
        /// author, or a file name leading out of its folder. Every row also renames stored file
        /// 2005 to match that name. The update must throw with the row's message, add no resolution
        /// and leave no escape.txt in the temp folder.
        /// </summary>
        [Theory]
        [InlineData("<TaskText>Подготовить ответ по поставке</TaskText>", "<Text>Подготовить ответ по поставке</Text>", "invalid child element 'Text'")]
        [InlineData("<Author><Name>Кузнецов К.К.</Name><Official><Post>Генеральный директор</Post></Official></Author>", "", "Не указан автор резолюции")]
        [InlineData("File Name=\"График поставки.txt\"", "File Name=\"../escape.txt\"", "Недопустимое имя файла сообщения")]
        public void EmailUpdate_RefusesMessage_AndChangesNothing(string from, string to, string error)
        {
            EditPassport(from, to);
            var file = EntityHelper.LoadForEdit<REF_FILE_Entity>(new REF_FILE_Ref(2005));
            file.DESCRIPTION = file.DESCRIPTION.Replace("График поставки.txt", "../escape.txt");
            var changes = new Changes();
            changes.Put(file);
            changes.Save();

            Assert.Contains(error, Assert.ThrowsAny<System.Exception>(() => Update()).Message);

            Assert.Empty(Resolutions());
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "escape.txt")));
        }
    }
}
