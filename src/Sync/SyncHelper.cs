/*
 * Static helpers for SEV synchronization. They queue a department sync request as an XML file,
 * select associated departments, and maintain the association records that bind contacts to SEV
 * indexes and identity codes. UpdateGlobalID and ClearAssociations read and rewrite these records
 * through AssociationHelper under the CONTACT and IDENTITY_CODE object names, and GetIndexSev
 * supplies the value UpdateGlobalID stores. Sync dates are kept as report rows: SaveSyncDate
 * appends one per call and LoadLastSyncDate reads the latest.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Briraria.Delo.Sev.Sync
{
    public class SyncHelper
    {
        /// <summary>
        /// Object name of the association holding a contact's SEV index; UpdateGlobalID takes its
        /// value from GetIndexSev and deletes the record when that value is empty.
        /// </summary>
        public static string CONTACT = "CONTACT";
        /// <summary>
        /// Object name of the association holding a contact's identity code; ClearIdentityCodes
        /// removes these records.
        /// </summary>
        public static string IDENTITY_CODE = "CONTACT.IDENTITY_CODE";

        /// <summary>
        /// The SEV directory must be set and must exist, otherwise an error is thrown before
        /// anything is written; only the Claims subfolder is created on demand.
        /// </summary>
        public static void SendDepartmentsSyncInfo(string ownerDue, List<string> orgsDue)
        {
            SyncParams syncParams = new SyncParams();
            syncParams.Type = XSD.SyncType.DEPARTMENTS;
            syncParams.Owner = ownerDue;
            syncParams.Recipients = orgsDue;

            string sevFolder = SevConfigHelper.GetDirectory();
            if (string.IsNullOrEmpty(sevFolder))
            {
                throw AppTrace.Err(@"Не заполнен системный параметр ""Директория СЭВ"".");
            }

            if (!Directory.Exists(sevFolder))
            {
                throw AppTrace.Err(@"Не найдена директория ""{0}"".", sevFolder);
            }

            var claimPath = Path.Combine(sevFolder, "Claims");
            if (!Directory.Exists(claimPath))
            {
                Directory.CreateDirectory(claimPath);
            }

            // A fresh GUID name per call means repeated requests produce separate files rather
            // than overwriting one.
            string path = Path.Combine(claimPath, (Guid.NewGuid().ToString() + ".sync"));
            File.WriteAllText(path, syncParams.ToXml());
        }

        /// <summary>
        /// Получить список департаментов, который привязан к организации.
        /// </summary>
        /// <param name="due"></param>
        /// <returns></returns>
        public static List<DEPARTMENT_Entity> GetDepartmentsWithAssociation(string due)
        {
            DEPARTMENT_Entity ownerDepartment = ClassifHelper.GetDepartmentLinkFromOrganization(due);
            if (ownerDepartment == null)
            {
                return new List<DEPARTMENT_Entity>();
            }

            // Linked departments strictly below the owner, found by DUE prefix; their subtrees are
            // excluded from the result below.
            var allLinkedChilds = ClassifHelper.GetLinkedDepartmentList().Where(d => d.DUE.StartsWith(ownerDepartment.DUE) && d.DUE != ownerDepartment.DUE);

            Query<SEV_ASSOCIATION_Entity> q = new Query<SEV_ASSOCIATION_Entity>();
            q.SetCriterion(d => d.OBJECT_ID, ownerDepartment.DUE + '%');
            q.SetCriterion(d => d.OBJECT_NAME, "DEPARTMENT");

            // Drops associations inside any linked child's subtree. Example: with owner 0.1. and
            // linked child 0.1.5., associations 0.1.3. and 0.1.5.7. leave only 0.1.3.
            var dues = EntityHelper.Search<SEV_ASSOCIATION_Entity>(q).Where(a => !allLinkedChilds.Any(d => a.OBJECT_ID.StartsWith(d.DUE))).Select(a => a.OBJECT_ID);
            if (!dues.Any())
            {
                return new List<DEPARTMENT_Entity>();
            }

            Query<DEPARTMENT_Entity> departmentQuery = new Query<DEPARTMENT_Entity>();
            // The selected DUEs are joined with '|' into one criterion, the same form
            // ClearIdentityCodes uses for several organizations.
            departmentQuery.SetCriterion(d => d.DUE, string.Join("|", dues));
            departmentQuery.SA.OrderBy = "DEPARTMENT_WDUE_VIEW.WDUE ASC";

            return EntityHelper.Search<DEPARTMENT_Entity>(departmentQuery);
        }

        /// <summary>
        /// Prefers the official person's UID, falls back to the department's UID, and returns an
        /// empty string when the contact or both parts are missing.
        /// </summary>
        public static string GetIndexSev(SyncContact syncContact)
        {
            string index = string.Empty;
            if (syncContact.Contact != null)
            {
                Department department = syncContact.Contact.Department;
                OfficialPerson officialPerson = syncContact.Contact.OfficialPerson;

                if (officialPerson == null)
                {
                    if (department != null)
                    {
                        index = department.UID;
                    }
                }
                else
                {
                    index = officialPerson.UID;
                }
            }

            return index;
        }

        /// <summary>
        /// Удаление идентификационных кодов у пользователей организации.
        /// </summary>
        /// <param name="orgsDue">Организация, включая ее подчиненных</param>
        /// <returns></returns>
        public static int ClearIdentityCodes(IEnumerable<string> orgsDue)
        {
            Query<CONTACT_Entity> q = new Query<CONTACT_Entity>();
            q.SA.AppendCriterion("CONTACT.ORGANIZ_CL.DUE", string.Join("|", orgsDue));

            var contactList = EntityHelper.SearchRef<CONTACT_Ref>(q.SA).Select(c => (object)c.ISN_CONTACT);

            // DeleteUID removes the identity code associations of these contacts and yields the
            // removed records, each of which gets a protocol entry below; the count of these
            // records is returned.
            var assocsContactList = AssociationHelper.DeleteUID(contactList, IDENTITY_CODE);

            foreach (var assocContact in assocsContactList)
            {
                CmdArguments args = new CmdArguments
                {
                    { "aTable_Id", "A" },
                    { "aOper_Id", "D" },
                    { "aSuboper_Id", "D" },
                    { "aOper_Describe", "COC" },
                    { "aRef_Isn", long.Parse(assocContact.OBJECT_ID.Substring(4)) },
                    { "aOper_Comment", "СЭВ" }
                };

                WorkContext.Current.Head.Execute("WRITE_PROT", args);
            }

            return assocsContactList.Count();
        }

        /// <summary>
        /// Returns true only when the association was deleted, replaced or added, and false when
        /// nothing changed.
        /// </summary>
        public static bool UpdateGlobalID(CONTACT_Entity contact, SyncContact syncContact, string objectName)
        {
            AppTrace.Info(@"Обновление {0} для {1}.", objectName, contact.ISN_CONTACT);
            string syncIdent = objectName == CONTACT ?  GetIndexSev(syncContact) : syncContact.ContactInfo.IdentityCode;
            var assocContact = AssociationHelper.Load(objectName, contact.ISN_CONTACT);

            // Only for CONTACT does an empty value mean removal; an empty identity code goes on to
            // be compared and assigned like any other value.
            if (string.IsNullOrEmpty(syncIdent) && objectName == CONTACT)
            {
                if (assocContact == null)
                {
                    AppTrace.Info(@"Индекс СЭВ должностного лица был удален у отправителя и отсутствует в базе получателя.");
                    return false;
                }

                AppTrace.Info(@"Индекс СЭВ должностного лица был удален у отправителя, удаляем индекс СЭВ контакта.");
                AssociationHelper.DeleteUID(contact.ISN_CONTACT, objectName);
                return true;
            }

            // This is an exact comparison, so a value differing only in letter case counts as a
            // change.
            if (assocContact != null && assocContact.GLOBAL_ID == syncIdent)
            {
                AppTrace.Info(@"Индекс СЭВ или идент.код не изменился.");
                return false;
            }

            // Before assigning, the same GLOBAL_ID, compared ignoring case, is removed from every
            // other contact of this organization, so within it only this contact keeps the value.
            var organ = contact.ORGANIZ_CL_Ref.Entity;

            var contactISNs = organ.CONTACT_List
                .Where(c => c.ISN_CONTACT != contact.ISN_CONTACT)
                .Select(c => c.ISN_CONTACT);

            // Удаляем старое значение уидентифицирующее пользователя.
            foreach (var contactISN in contactISNs)
            {
                var assoc = AssociationHelper.Load(objectName, contactISN);
                if (assoc != null && string.Equals(assoc.GLOBAL_ID, syncIdent, StringComparison.CurrentCultureIgnoreCase))
                {
                    AppTrace.Info(@"Удаление {0} для {1}.", objectName, assoc.OBJECT_ID);
                    AssociationHelper.DeleteUID(assoc.OBJECT_ID, objectName);
                }
            }

            AppTrace.Info(@"Обновление или добавление {0} GLOBAL_ID={1} для {2}.", objectName, syncIdent, contact.ISN_CONTACT);
            AssociationHelper.AssignUID(objectName, contact.ISN_CONTACT, syncIdent, null);

            // Mirrors a new SEV index on the entity; the caller is responsible for saving the
            // contact.
            if (objectName == CONTACT) contact.SEV_INDEX = syncIdent;
            return true;
        }

        /// <summary>
        /// Очистка связей.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="syncContacts"></param>
        public static void ClearAssociations(ORGANIZ_CL_Entity sender, List<SyncContact> syncContacts)
        {
            // Keeps a contact's SEV index association only if the contact also has an identity
            // code matching an incoming contact; identity code associations themselves are never
            // removed here. Example: with incoming codes A and B, code A keeps the index, while
            // code C or no code loses it.
            foreach (var contact in sender.CONTACT_List)
            {
                var assocIndex = AssociationHelper.Load(CONTACT, contact.ISN_CONTACT);
                var assocIdentity = AssociationHelper.Load(IDENTITY_CODE, contact.ISN_CONTACT);
                
                if (assocIndex != null)
                {
                    if (assocIdentity != null)
                    {
                        var syncIdentity = syncContacts.FirstOrDefault(c => c.ContactInfo != null && c.ContactInfo.IdentityCode == assocIdentity.GLOBAL_ID);
                        if (syncIdentity == null)
                        {
                            AssociationHelper.DeleteUID(contact.ISN_CONTACT, CONTACT);
                        }
                    }
                    else
                    {
                        AssociationHelper.DeleteUID(contact.ISN_CONTACT, CONTACT);
                    }
                }
            }
        }

        public static SEV_SYNC_REPORT_Entity LoadSevSyncReport(long isn)
        {
            return EntityHelper.Load<SEV_SYNC_REPORT_Entity>(
                new SEV_SYNC_REPORT_Ref(isn));
        }

        /// <summary>
        /// Includes null dates and applies no explicit order.
        /// </summary>
        public static IEnumerable<DateTime?> LoadSyncDates(long participantISN)
        {
            Query<SEV_SYNC_REPORT_Entity> q = new Query<SEV_SYNC_REPORT_Entity>();
            q.SetCriterion(r => r.ISN_PARTICIPANT, participantISN);
            return EntityHelper.Search(q).Select(r => r.FILE_SYNC_DATE);
        }

        public static DateTime? LoadLastSyncDate(long participantISN)
        {
            // Null sorts below any date, so descending order puts nulls last; the result is null
            // only when there are no reports or every date is null.
            return LoadSyncDates(participantISN).OrderByDescending(dt => dt).FirstOrDefault();
        }

        /// <summary>
        /// Stores the given date as the participant's sync file date.
        /// </summary>
        public static void SaveSyncDate(long participantISN, DateTime datetime)
        {
            // Each call inserts a new report row with an ISN from SEQ_CLASSIF rather than updating
            // an earlier one, so LoadLastSyncDate picks the most recent date.
            Changes changes = new Changes();
            SEV_SYNC_REPORT_Entity sevSyncReportEnt = new SEV_SYNC_REPORT_Entity
            {
                _State = EntityStateEnum.NEW,

                ISN_SEV_SYNC_REPORT = changes.CreateISN("SEQ_CLASSIF"),
                ISN_PARTICIPANT = participantISN,
                FILE_SYNC_DATE = datetime
            };

            changes.Put(sevSyncReportEnt);
            changes.Save();
        }
    }

}
