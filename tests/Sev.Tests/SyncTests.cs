/*
 * Tests department synchronisation from organisation A to organisation B. FromAToB loads A's data
 * and builds SyncInfo for A's organisation 0.1. addressed to 0.2. It exports and reads back
 * SyncInfo.xml, and can keep only the contacts with the given identity codes. It then loads B's
 * data, so SyncUpdateHelper applies the info on B's side. ContactsOfA reads the contacts B stores
 * under 0.2. Results flattens a report into "code result, result" strings for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.Sev.Sync;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Xunit;

namespace Sev.Tests
{
    /// <summary>A's departments sent to B: organisation A is 0.1. in A's data and 0.2. in B's.</summary>
    public class SyncTests
    {
        /// <summary>
        /// SEV index values that the sync is expected to leave on A's contacts in B's data.
        /// </summary>
        const string PetrovIndex = "a1f0c2d4e6b8400a9c1e3f5a7b9d0111";
        const string SidorovaIndex = "a1f0c2d4e6b8400a9c1e3f5a7b9d0211";

        /// <summary>A's SyncInfo.xml for B, read back; then B's data is loaded.</summary>
        static SyncInfo FromAToB(params string[] identityCodes)
        {
            string dir = Data.Load("org-a.xml");
            var builder = new SyncInfoBuilder(new ORGANIZ_CL_Ref("0.1.").Entity);
            builder.AppendSenderSyncContacts();
            builder.SetRecipient(new ORGANIZ_CL_Ref("0.2."));
            builder.Export(dir);
            var info = XmlSerializationHelper.DeserializeFromFile<SyncInfo>(Path.Combine(dir, "SyncInfo.xml"));
            // Contacts whose identity code is not listed are removed, so a test can apply a single
            // contact.
            if (identityCodes.Length > 0) info.SyncDepartments.SyncContacts.RemoveAll(c => !identityCodes.Contains(c.ContactInfo.IdentityCode));
            // B's data is loaded only after export, so the builder reads A's data while the update
            // works against B.
            Data.Load("org-b.xml");
            return info;
        }

        static List<CONTACT_Entity> ContactsOfA() => new ORGANIZ_CL_Ref("0.2.").Entity.CONTACT_List;

        /// <summary>
        /// Each string is the contact's identity code followed by its results joined with ", ".
        /// </summary>
        static string[] Results(SyncReport report) =>
            report.SyncDepartments.ResultContact.Select(r => r.SyncContact.ContactInfo.IdentityCode + " " + string.Join(", ", r.ResultInfo.Result)).ToArray();

        [Fact]
        public void SendSync_QueuesAClaimAndSyncInfoCarriesTheAssociatedDepartments()
        {
            string dir = Data.Load("org-a.xml");
            // The exchange directory is created first. Sending then leaves a single .sync claim
            // under its Claims folder, with 0.1. as owner.
            Directory.CreateDirectory(SevConfigHelper.GetDirectory());
            SyncHelper.SendDepartmentsSyncInfo("0.1.", new List<string> { "0.2." });
            string claim = Assert.Single(Directory.GetFiles(Path.Combine(SevConfigHelper.GetDirectory(), "Claims"), "*.sync"));
            Assert.Contains("<Owner>0.1.</Owner>", File.ReadAllText(claim));

            var info = FromAToB();
            Assert.Equal("a1f0c6a2b9d84f0e9d7a5c3b2e1f0a01", info.Header.Sender.Contact.Organization.UID);
            // The info carries contacts 0.1.1., 0.2. and 0.2.1. in that order, and the third one's
            // official person UID is SidorovaIndex.
            Assert.Equal(new[] { "0.1.1.", "0.2.", "0.2.1." }, info.SyncDepartments.SyncContacts.Select(c => c.ContactInfo.IdentityCode));
            Assert.Equal(SidorovaIndex, info.SyncDepartments.SyncContacts[2].Contact.OfficialPerson.UID);
        }

        [Fact]
        public void ApplySync_AddsOrBindsContactsOnceAndRecordsTheFileDate()
        {
            var info = FromAToB();
            var update = new SyncUpdateHelper(info);
            // The first update adds 0.1.1. and 0.2. and binds 0.2.1. to existing contact 203 by
            // assigning it the identity code. A then has four contacts, and the first has no SEV
            // index.
            Assert.Equal(new[] { "0.1.1. Добавлен", "0.2. Добавлен", "0.2.1. Присвоен идент.код ДЛ" }, Results(update.Update()));
            Assert.Equal(new[] { null, SidorovaIndex, PetrovIndex, "a1f0c2d4e6b8400a9c1e3f5a7b9d0200" }, ContactsOfA().Select(c => c.SEV_INDEX));
            Assert.Equal(new[] { 203L }, AssociationHelper.Isns("0.2.1.", SyncHelper.IDENTITY_CODE));

            // Applying the same info again reports nothing and adds no contact, so A still has
            // four.
            Assert.Empty(new SyncUpdateHelper(info).Update().SyncDepartments.ResultContact);
            Assert.Equal(4, ContactsOfA().Count);

            var fileDate = new DateTime(2024, 3, 1, 10, 30, 0);
            // The date saved for the update's participant reads back for participant 501, which is
            // that participant.
            SyncHelper.SaveSyncDate(update.ParticipantIsn, fileDate);
            Assert.Equal(fileDate, SyncHelper.LoadLastSyncDate(501));
        }

        [Fact]
        public void ApplySync_UnknownSenderOrOperationIsRefusedAndNothingChanges()
        {
            var info = FromAToB();
            // An unknown sender UID fails in the constructor with a message mentioning the sender.
            info.Header.Sender.Contact.Organization.UID = "no-such-organisation";
            Assert.Contains("отправителя", Assert.ThrowsAny<Exception>(() => new SyncUpdateHelper(info)).Message);

            info = FromAToB();
            // An unknown operation name fails only in Update, and A still has its two original
            // contacts afterwards.
            info.SyncDepartments.OperationName = "Синхронизация рубрик";
            Assert.Equal("Неизвестный тип синхронизации.", Assert.ThrowsAny<Exception>(() => new SyncUpdateHelper(info).Update()).Message);
            Assert.Equal(2, ContactsOfA().Count);
        }

        [Fact]
        public void ApplySync_IdentityCodeIsMatchedBeforeSevIndex()
        {
            var info = FromAToB("0.2.1.");
            var changes = new Changes();
            // Contact 204 is given identity code 0.2.1., while SidorovaIndex stays bound to
            // contact 203.
            changes.Put(new CONTACT_Entity { ISN_CONTACT = 204, ISN_ORGANIZ = 102, DUE_ORGANIZ = "0.2.", ORDERNUM = 2, SURNAME = "Прежняя фамилия" });
            changes.Save();
            AssociationHelper.AssignUID(SyncHelper.IDENTITY_CODE, 204L, "0.2.1.", null);
            AssociationHelper.AssignUID(SyncHelper.CONTACT, 203L, SidorovaIndex, null);

            // The update picks 204 by its identity code and rewrites its name, post, department
            // and SEV index. It also moves the SidorovaIndex association to 204.
            Assert.Equal(new[] { "0.2.1. Изменено поле ФИО, Изменено поле Должность, Изменено поле Подразделение, Изменен Индекс СЭВ" },
                Results(new SyncUpdateHelper(info).Update()));
            var bound = new CONTACT_Ref(204).Entity;
            Assert.Equal(("Сидорова С.С.", SidorovaIndex), (bound.SURNAME, bound.SEV_INDEX));
            Assert.Equal(new[] { 204L }, AssociationHelper.Isns(SidorovaIndex, SyncHelper.CONTACT));
        }

        [Fact]
        public void ApplySync_ContactMatchedByParametersIsSavedWithItsSevIndex()
        {
            var info = FromAToB("0.2.1.");
            // With no prior association, 0.2.1. is matched to contact 203 by its fields, and 203
            // is saved with the sent SEV index.
            Assert.Equal(new[] { "0.2.1. Присвоен идент.код ДЛ" }, Results(new SyncUpdateHelper(info).Update()));
            Assert.Equal(SidorovaIndex, new CONTACT_Ref(203).Entity.SEV_INDEX);
        }

        [Fact]
        public void ApplySync_ContactWithoutIdentityCodeKeepsTheOtherContactsCode()
        {
            var info = FromAToB("0.2.1.");
            // The sent contact has no identity code, and contact 202 already holds code 0.2.9. The
            // update still sets 203's index and leaves 202's code in place.
            info.SyncDepartments.SyncContacts[0].ContactInfo.IdentityCode = null;
            AssociationHelper.AssignUID(SyncHelper.IDENTITY_CODE, 202L, "0.2.9.", null);

            new SyncUpdateHelper(info).Update();

            Assert.Equal(SidorovaIndex, new CONTACT_Ref(203).Entity.SEV_INDEX);
            Assert.Equal(new[] { 202L }, AssociationHelper.Isns("0.2.9.", SyncHelper.IDENTITY_CODE));
        }
    }
}
