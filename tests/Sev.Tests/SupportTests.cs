/*
 * Tests the support helpers: finding participants by organisation or by UID, keeping UID
 * associations, resolving registration collisions, filtering file extensions and storing a
 * passport in custom storage. The constructor calls Data.Load, and xUnit runs it before each test,
 * so each test starts from freshly loaded data. That includes tests that save entities through
 * Changes or create associations.
 */
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.Service;
using Briraria.Delo96.Api.Entities;
using Xunit;

namespace Sev.Tests
{
    public class SupportTests
    {
        public SupportTests() { Data.Load(); }

        [Fact]
        public void Participants_AreTheOnesLinkedToOrganisations()
        {
            // The list holds the participants for 0.2. and 0.3., in that order.
            Assert.Equal(new[] { "0.2.", "0.3." }, ParticipantHelper.Participants().Select(p => p.DUE_ORGANIZ));
        }

        [Fact]
        public void Participant_IsFoundByOrganisationAndByItsUid()
        {
            // Organisation 0.2. maps to participant 401. Organisation 0.1. has none, and the
            // lookup returns null rather than throwing.
            Assert.Equal(401, ParticipantHelper.ParticipantByOrganiz(new ORGANIZ_CL_Ref("0.2.")).ISN_LCLASSIF);
            Assert.Null(ParticipantHelper.ParticipantByOrganiz(new ORGANIZ_CL_Ref("0.1.")));

            // A UID created for organisation 0.3. resolves to participant 402; an unknown UID
            // gives null.
            string uid = AssociationHelper.GetOrCreateUID("ORGANIZ_CL", "0.3.", null);
            Assert.Equal(402, ParticipantHelper.ParticipantByUID(uid).ISN_LCLASSIF);
            Assert.Null(ParticipantHelper.ParticipantByUID("no-such-uid"));
        }

        [Fact]
        public void Participant_TwoOnOneOrganisationIsAnError()
        {
            // Adding participant 403 on 0.2. makes two participants share one organisation. The
            // lookup then throws, and the message names the organisation code.
            var changes = new Changes();
            changes.Put(new SEV_PARTICIPANT_Entity { ISN_LCLASSIF = 403, DUE_ORGANIZ = "0.2." });
            changes.Save();

            var error = Assert.ThrowsAny<System.Exception>(() => ParticipantHelper.ParticipantByOrganiz(new ORGANIZ_CL_Ref("0.2.")));
            Assert.Contains("0.2.", error.Message);
        }

        [Fact]
        public void Association_IsCreatedOnceFoundAndDeleted()
        {
            // A second call for the same table and ISN returns the existing UID, even with a
            // different third argument. Isns maps that UID back to ISN 77.
            string uid = AssociationHelper.GetOrCreateUID("DOC_RC", 77L, "owner");
            Assert.Equal(uid, AssociationHelper.GetOrCreateUID("DOC_RC", 77L, "other"));
            Assert.Equal(new[] { 77L }, AssociationHelper.Isns(uid, "DOC_RC"));
            // LocalId renders the ISN as "ISN#77" for "owner" and returns null for "stranger".
            Assert.Equal("ISN#77", AssociationHelper.LocalId(uid, "DOC_RC", "owner", null));
            Assert.Null(AssociationHelper.LocalId(uid, "DOC_RC", "stranger", null));

            // DeleteUID removes the association by ISN and table, so the UID then maps to no ISN.
            AssociationHelper.DeleteUID(77L, "DOC_RC");
            Assert.Empty(AssociationHelper.Isns(uid, "DOC_RC"));
        }

        [Fact]
        public void Association_AssignReplacesTheUidAndTheEntityResolves()
        {
            // Assigning a second UID to the same department replaces the first, which then
            // resolves to nothing. Entity loads the department through the new UID.
            AssociationHelper.AssignUID("DEPARTMENT", "0.1.1.", "first", null);
            AssociationHelper.AssignUID("DEPARTMENT", "0.1.1.", "second", null);
            Assert.Null(AssociationHelper.LocalId("first", "DEPARTMENT"));
            Assert.Equal("Петров П.П.", AssociationHelper.Entity<DEPARTMENT_Entity>("second").SURNAME);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(39)]
        [InlineData(99)] // unknown: takes the resolution of code 1
        public void Collision_RefuseAndRegisterFromQueueThrow(int code)
        {
            // Codes 1 and 39, and the unknown 99, throw SevLogicException, and the exception keeps
            // the code passed in.
            var error = Assert.Throws<SevLogicException>(() => new SevCollisionHelper().Collision(code, "info", false));
            Assert.Equal(code, error.Code);
        }

        [Theory]
        [InlineData(43, 3, "Продолжить регистрацию")]
        [InlineData(37, 4, "Создать связку")]
        public void Collision_ContinueAndLinkAreLogged(int code, int resolveType, string decision)
        {
            var collisions = new SevCollisionHelper();
            // Codes 43 and 37 return resolve types 3 and 4. The log opens with its title and
            // contains the code in brackets and the decision text.
            Assert.Equal(resolveType, collisions.Collision(code, "Тверь", false));
            string log = collisions.CollisionLog.ToString();
            Assert.StartsWith("Протокол автоматической регистрации", log);
            Assert.Contains("(" + code + ")", log);
            Assert.Contains(decision, log);
        }

        [Theory]
        [InlineData(37)]
        [InlineData(43)]
        public void Collision_MustThrowRaisesTheCollisionOfALoggedResolution(int code)
        {
            // With the last argument true, these same codes throw SevLogicException carrying the
            // code instead of returning a resolve type.
            var error = Assert.Throws<SevLogicException>(() => new SevCollisionHelper().Collision(code, null, true));
            Assert.Equal(code, error.Code);
        }

        [Theory]
        [InlineData(".pdf, doc", "a.PDF", true)]
        [InlineData(".pdf, doc", "apdf", false)]
        [InlineData("", "any.bin", true)]
        public void FileExtFilter_MatchesExtensions(string list, string file, bool valid)
        {
            // "a.PDF" matches ".pdf" despite its case. "apdf" fails even though it ends in pdf,
            // because it has no extension. An empty list accepts any file.
            Assert.Equal(valid, new FileExtFilter(list).IsValidExt(file));
        }

        [Fact]
        public void CustomStorage_ValueLongerThanAChunkReadsBackWhole()
        {
            var passport = new Briraria.Delo.XSD.DocumentInfo();
            // A 4500-character ReturnID makes the saved passport take three CUSTOM_STORAGE
            // records. Their key is built from ISN 5, participant 401 and owner 1.
            passport.Header.ReturnID = new string('r', 4500);
            SevCustomStorageHelper.SavePassport(5, 401, 1, passport);

            Assert.Equal(3, Briraria.Delo96.Api.Entities.Helpers.CUSTOM_STORAGE_Helper.Load("Briraria.Delo.Sev.DocumentInfo:ISN#5$ParticipantIsn#401$OwnerIsn1").Count);
            // Loading joins the records back into the whole value, and after DeletePassport the
            // load returns null.
            Assert.Equal(passport.Header.ReturnID, SevCustomStorageHelper.LoadPassprot(5, 401, 1).Header.ReturnID);
            SevCustomStorageHelper.DeletePassport(5, 401, 1);
            Assert.Null(SevCustomStorageHelper.LoadPassprot(5, 401, 1));
        }
    }
}
