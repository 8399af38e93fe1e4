/*
 * Applies an incoming contact-synchronization batch from an exchange partner to the contacts of
 * the sending organization. The constructor resolves the sender organization through its
 * association UID, then the linked participant, and sets up a report builder; either lookup throws
 * if nothing is found. Update runs only the "Синхронизация ДЛ" operation, and UpdateDepartments
 * matches each incoming contact in three stages: by identity-code association, then by
 * exchange-index association, then by field values, and it updates, fills in or creates the local
 * contact. All edits go into one Changes set rooted at the sender, which is saved once at the end
 * if anything counted as changed. The report builder gathers per-contact messages, and Update
 * returns its report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Sev.Service;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo.XSD;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev.Sync
{
    public class SyncUpdateHelper
    {
        /// <summary>
        /// The whole parsed batch. SearchContactByParams reads its full contact list again so it
        /// can look at entries other than the one being processed.
        /// </summary>
        private SyncInfo _syncInfo;
        private String _operationType;
        /// <summary>
        /// Sender organization loaded for edit. Its CONTACT_List is the only pool that is searched,
        /// and it is the root object put into Changes.
        /// </summary>
        private ORGANIZ_CL_Entity _sender;
        /// <summary>
        /// ISN_LCLASSIF of the participant linked to the sender. Within this class it is only
        /// exposed through ParticipantIsn.
        /// </summary>
        private long _participantIsn;
        /// <summary>
        /// Accumulates per-contact result messages from the update, add and fill-in paths; Update
        /// returns what it builds.
        /// </summary>
        private SyncReportBuilder _reportBuilder;

        public long ParticipantIsn
        {
            get { return _participantIsn; }
        }

        /// <summary>
        /// The sender must be loaded before the participant lookup, because that lookup uses the
        /// sender's Ref. If either step throws, no helper is created.
        /// </summary>
        public SyncUpdateHelper(SyncInfo syncInfo)
        {
            _syncInfo = syncInfo;
            _sender = loadSenderOrganization(syncInfo.Header.Sender.Contact.Organization.UID);
            _participantIsn = loadSenderParticipantIsn(_sender);
            _reportBuilder = new SyncReportBuilder(syncInfo.Header);
            _operationType = syncInfo.SyncDepartments.OperationName;
        }

        public SyncReport Update()
        {
            // Only one operation name is recognized. Any other name throws before any contact is
            // touched or saved.
            switch (_operationType)
            {
                case "Синхронизация ДЛ":
                    UpdateDepartments(_syncInfo.SyncDepartments.SyncContacts);
                    break;
                default:
                    throw new Exception("Неизвестный тип синхронизации.");
            }
            return _reportBuilder.GetSyncReport();
        }

        private ORGANIZ_CL_Entity loadSenderOrganization(string uid)
        {
            // Loaded for edit with no owner filter, since the contacts under this organization are
            // modified and saved later.
            var organization = AssociationHelper.Entity<ORGANIZ_CL_Entity>(uid, null, LoadOptions.ForEdit);
            if (organization == null)
            {
                throw new Exception("Индэкс СЭВ отправителя отсутствует в базе данных.");
            }
            return organization;
        }

        private long loadSenderParticipantIsn(ORGANIZ_CL_Entity organization)
        {
            // The participant is resolved from the organization reference, and a missing
            // participant stops construction with the organization name in the message.
            var participant = ParticipantHelper.ParticipantByOrganiz(organization.Ref);
            if (participant == null)
            {
                throw new Exception(String.Format("Участник СЭВ {0} не найден.", organization.CLASSIF_NAME));
            }
            return participant.ISN_LCLASSIF;
        }

        /// <summary>
        /// Each incoming contact is processed in list order, and one contact's associations can
        /// change what later lookups in the same batch find.
        /// </summary>
        private void UpdateDepartments(List<SyncContact> syncContacts)
        {
            bool changed = false;
            Changes changes = new Changes();
            // Registering the sender makes edits to its existing contacts part of the single save.
            // AddContact also appends new contacts through this same set.
            changes.Put(_sender);
            foreach (var syncContact in syncContacts)
            {
                AppTrace.Info("Поиск контакта по идентификационному номеру.");
                ///Идентификационный код
                CONTACT_Entity contact = SearchContact(syncContact.ContactInfo.IdentityCode, SyncHelper.IDENTITY_CODE);
                if (contact != null)
                {
                    AppTrace.Info("Контакт найден по идентификационному номеру.");
                    if (UpdateContact(contact, syncContact))
                    {
                        AppTrace.Info("Контакт обновлен.");
                        changed = true;
                    }
                }
                else
                {
                    AppTrace.Info("Поиск контакта по индексу СЭВ.");
                    ///Индекс СЭВ контакта
                    var indexSev = SyncHelper.GetIndexSev(syncContact);
                    // Stage 2: a match on the exchange-index association is accepted only if
                    // ValidateContact finds no conflict with the non-empty local fields.
                    // SynchronizeContact then fills in only the blank fields.
                    contact = SearchContact(indexSev, SyncHelper.CONTACT);
                    if (contact != null && ValidateContact(contact, syncContact))
                    {
                        AppTrace.Info("Контакт найден по индексу СЭВ.");
                        if (SynchronizeContact(contact, syncContact))
                        {
                            AppTrace.Info("Контакт синхронизирован.");
                            changed = true;
                        }
                    }
                    else
                    {
                        // Incoming contacts marked deleted are never searched by fields or
                        // created. Stages 1 and 2 still apply their deletion flag.
                        if (syncContact.ContactInfo.Deleted)
                        {
                            AppTrace.Info("Контакт логически удален, синхронизация не требуется.");
                            continue;
                        }
                        AppTrace.Info("Поиск по параметрам (ФИО, Должность и т.п).");
                        // Stage 3: match by name, duty and department. Its result is bound to both
                        // incoming identifiers.
                        contact = SearchContactByParams(syncContact);
                        if (contact != null)
                        {
                            var infoMessages = new List<String>();
                            AppTrace.Info("Контакт найден по параметрам.");

                            // The exchange index is assigned without reporting it; only a newly
                            // assigned identity code goes into the report. Either marks the batch as changed.
                            changed |= SyncHelper.UpdateGlobalID(contact, syncContact, SyncHelper.CONTACT);

                            if (SyncHelper.UpdateGlobalID(contact, syncContact, SyncHelper.IDENTITY_CODE))
                            {
                                infoMessages.Add("Присвоен идент.код ДЛ");
                                changed = true;
                            }
                            // DELETED is stored as 1 or 0 and mirrors the incoming Deleted flag.
                            if (contact.DELETED != (syncContact.ContactInfo.Deleted ? 1 : 0))
                            {
                                contact.DELETED = syncContact.ContactInfo.Deleted ? 1 : 0;
                                changed = true;
                            }

                            // Only the identity-code assignment produces a report entry on this
                            // path.
                            if (infoMessages.Count != 0)
                            {
                                _reportBuilder.AddContactResult(syncContact, infoMessages);
                            }
                        }
                        else
                        {
                            AppTrace.Info("Контакт не найден по всем параметрам и логически не удален.");
                            // When the incoming contact has neither person nor department,
                            // AddContact returns without creating anything, but the batch is still
                            // marked as changed.
                            AddContact(syncContact, changes);
                            changed = true;
                        }
                    }

                }
            }
            AppTrace.Info("Зачистка Индексов СЭВ контактов организации, которых нет в списке.");
            // Clears the associations of this organization's contacts that are absent from the
            // incoming list. It runs before the save and whether or not anything changed.
            SyncHelper.ClearAssociations(_sender, syncContacts);
            if (changed)
            {
                changes.Save();
            }
        }

        /// <summary>
        /// Resolves the global ID to local ISNs through the association table, then returns the
        /// first of the sender's contacts whose ISN is among them. Matches that belong to other
        /// organizations are ignored.
        /// </summary>
        private CONTACT_Entity SearchContact(string globalID, string objectName)
        {
            var ids = GetIsnsByGlobalID(globalID, objectName);

            return _sender.CONTACT_List.FirstOrDefault(c => ids.Contains(c.ISN_CONTACT));
        }

        private CONTACT_Entity SearchContactByParams(SyncContact syncContact)
        {
            // Returns the best unbound local contact that matches the incoming values, or null
            // when the caller should create one.
            var officialPerson = syncContact.Contact.OfficialPerson;
            var department = syncContact.Contact.Department;
            // Both parts missing means there is nothing to match on.
            if (officialPerson == null && department == null)
            {
                ///все четыре параметра (должность, лицо, орг, подразделение) пусты.
                return null;
            }

            var contacts = _sender.CONTACT_List;

            AppTrace.Info("Поиск контакта организации.");

            // Names and duties are compared exactly, ignoring case, with no trimming. When the
            // person is absent, only contacts whose surname and duty are both empty qualify.
            if (officialPerson != null)
            {
               AppTrace.Info("Поиск по ФИО и должности.");
                contacts = contacts.Where(c =>
                    string.Compare(c.SURNAME, officialPerson.FIO, true) == 0 &&
                    string.Compare(c.DUTY, officialPerson.Post, true) == 0
                    ).ToList();
            }
            else
            {
                AppTrace.Info("Поиск по пустому ФИО и должности.");
                contacts = contacts.Where(c =>
                    string.IsNullOrEmpty(c.SURNAME) &&
                    string.IsNullOrEmpty(c.DUTY)
                    ).ToList();
            }

            // The department filter follows the same rule: an exact case-insensitive name match,
            // or an empty department when none is supplied.
            if (department != null)
            {
                AppTrace.Info("Поиск по подразделению.");
                contacts = contacts.Where(c => string.Compare(c.DEPARTMENT, department.Name, true) == 0).ToList();
            }
            else
            {
                AppTrace.Info("Поиск по пустому подразделению.");
                contacts = contacts.Where(c => string.IsNullOrEmpty(c.DEPARTMENT)).ToList();
            }

            // Sorting by DELETED puts active contacts (0) before deleted ones, then ORDERNUM
            // decides. The first qualifying contact in this order wins.
            contacts = contacts
                .OrderBy(c => c.DELETED)
                .ThenBy(c => c.ORDERNUM)
                .ToList();

            AppTrace.Info("Найдено {0} контактов.", contacts.Count);

            var potentialContacts = new List<CONTACT_Entity>();

            foreach (var contact in contacts)
            {
                AppTrace.Info("Обработка контакта организации из БД: {0} ({1})", contact.SURNAME,
                                                                                  contact.ISN_CONTACT);
                // Association local IDs take the form "ISN#" followed by the contact ISN; for
                // example, ISN 1234 becomes "ISN#1234".
                var uid = string.Format("ISN#{0}", contact.ISN_CONTACT);
                var indexSev = new SEV_ASSOCIATION_Ref(uid, SyncHelper.CONTACT).Entity;
                var identityCode = new SEV_ASSOCIATION_Ref(uid, SyncHelper.IDENTITY_CODE).Entity;
                // Contacts that already have an identity code are skipped entirely. A contact with
                // neither association is returned at once. One with only an exchange index is kept
                // as a candidate.
                if (identityCode == null)
                {
                    AppTrace.Info("Контакт без идентификационного кода.");
                    if (indexSev == null)
                    {
                        AppTrace.Info("Контакт без индекса СЭВ. Искомый контакт.");
                        return contact;
                    }

                    AppTrace.Info("Контакт с индексом СЭВ. Потенциальный искомый контакт.");
                    potentialContacts.Add(contact);
                }
            }

            AppTrace.Info("Найдено {0} потенциальных контактов.", potentialContacts.Count);

            // Second pass: a candidate is taken only if no other unsynchronized incoming contact
            // in the batch matches its name, duty, department and exchange index. Otherwise it is
            // left for that entry to claim.
            foreach (var contact in potentialContacts)
            {
                AppTrace.Info("Уточняющая проверка контакта {0} ({1}).", contact.SURNAME,
                                                                         contact.ISN_CONTACT);
                var uid = string.Format("ISN#{0}", contact.ISN_CONTACT);
                var indexSev = new SEV_ASSOCIATION_Ref(uid, SyncHelper.CONTACT).Entity;

                string indexSevGlobalId = indexSev.GLOBAL_ID;
                var syncContacts = new List<SyncContact>();

                AppTrace.Info("Отбор несинхронизированных ранее контактов. Из поиска исключен текущий обрабатываемый контакт.");
                // Excludes the current entry by reference, entries without ContactInfo, and
                // entries whose identity code already resolves to an association. This runs one
                // association query per entry for each candidate.
                syncContacts = _syncInfo
                    .SyncDepartments
                    .SyncContacts
                    .Where(c =>
                        c != syncContact &&
                        c.ContactInfo != null &&
                        GetIsnsByGlobalID(c.ContactInfo.IdentityCode, SyncHelper.IDENTITY_CODE).Count == 0)
                    .ToList();
                AppTrace.Info("Отобранно {0} несинхронизированных ранее контактов.", syncContacts.Count);
                AppTrace.Info("Отбор контактов по имени");
                syncContacts = syncContacts
                    .Where(c => c.Contact.OfficialPerson != null &&
                        string.Compare(c.Contact.OfficialPerson.FIO, contact.SURNAME, true) == 0)
                    .ToList();
                AppTrace.Info("Отобранно {0} контактов по имени", syncContacts.Count);
                AppTrace.Info("Отбор контактов по должности");
                syncContacts = syncContacts
                    .Where(c => c.Contact.OfficialPerson != null &&
                        string.Compare(c.Contact.OfficialPerson.Post, contact.DUTY, true) == 0)
                    .ToList();
                AppTrace.Info("Отобранно {0} контактов по должности", syncContacts.Count);
                AppTrace.Info("Отбор контактов по подразделению");
                syncContacts = syncContacts
                    .Where(c => c.Contact.Department != null &&
                        string.Compare(c.Contact.Department.Name, contact.DEPARTMENT, true) == 0)
                    .ToList();
                AppTrace.Info("Отобранно {0} контактов по подразделению", syncContacts.Count);
                AppTrace.Info("Отбор контактов по индексу СЭВ");
                // The exchange index is compared through OfficialPerson.UID against the
                // candidate's stored GLOBAL_ID, ignoring case.
                syncContacts = syncContacts
                    .Where(c => c.Contact.OfficialPerson != null &&
                        string.Compare(c.Contact.OfficialPerson.UID, indexSevGlobalId, true) == 0)
                    .ToList();
                AppTrace.Info("Отобранно {0} контактов по индексу СЭВ", syncContacts.Count);

                if (syncContacts.Count == 0)
                {
                    AppTrace.Info("Контакт ({0} {1} {2} {3}) отсутствует в файле синхронизации. Искомый контакт.",
                        contact.SURNAME, contact.DUTY, contact.DEPARTMENT, indexSevGlobalId);
                    return contact;
                }
                else
                {
                    AppTrace.Info("Контакт ({0} {1} {2} {3}) есть в файле синхронизации, будет синхронизирован позже.",
                        contact.SURNAME, contact.DUTY, contact.DEPARTMENT, indexSevGlobalId);
                }
            }
            
            // Every candidate is claimed by another incoming entry, so the caller will create a
            // new contact.
            return null;
        }

        /// <summary>
        /// Overwrites the local fields with the incoming ones. A missing person clears surname and
        /// duty, and a missing department clears the department. Returns true, and writes a report
        /// entry and a protocol record, only if something changed.
        /// </summary>
        private bool UpdateContact(CONTACT_Entity contact, SyncContact syncContact)
        {
            AppTrace.Info("Обновление синхронизированного контакта.");
            var officialPerson = syncContact.Contact.OfficialPerson;
            var department = syncContact.Contact.Department;
            var changes = new List<string>();

            if (syncContact.Contact.OfficialPerson != null)
            {
                // StringsDiffer ignores case and surrounding spaces, so a value that differs only
                // in those respects is left as it is and not reported.
                if (StringsDiffer(contact.SURNAME, officialPerson.FIO))
                {
                    contact.SURNAME = syncContact.Contact.OfficialPerson.FIO;
                    changes.Add("Изменено поле ФИО");
                }
                if (StringsDiffer(contact.DUTY, officialPerson.Post))
                {
                    contact.DUTY = syncContact.Contact.OfficialPerson.Post;
                    changes.Add("Изменено поле Должность");
                }
            }
            else
            {
                if (StringsDiffer(contact.SURNAME, null))
                {
                    contact.SURNAME = null;
                    changes.Add("Изменено поле ФИО");
                }
                if (StringsDiffer(contact.DUTY, null))
                {
                    contact.DUTY = null;
                    changes.Add("Изменено поле Должность");
                }
            }
            if (syncContact.Contact.Department != null)
            {
                if (StringsDiffer(contact.DEPARTMENT, department.Name))
                {
                    contact.DEPARTMENT = syncContact.Contact.Department.Name;
                    changes.Add("Изменено поле Подразделение");
                }
            }
            else if (StringsDiffer(contact.DEPARTMENT, null))
            {
                contact.DEPARTMENT = null;
                changes.Add("Изменено поле Подразделение");
            }

            if (contact.DELETED != (syncContact.ContactInfo.Deleted ? 1 : 0))
            {
                contact.DELETED = syncContact.ContactInfo.Deleted ? 1 : 0;
                changes.Add("Лог. удален/восстановлен");
            }

            // Only the exchange index is refreshed here; the identity code is what matched this
            // contact in the first place.
            if (SyncHelper.UpdateGlobalID(contact, syncContact, SyncHelper.CONTACT))
            {
                changes.Add("Изменен Индекс СЭВ");
            }

            if (changes.Count == 0)
            {
                return false;
            }

            _reportBuilder.AddContactResult(syncContact, changes);
            WriteProtMessage(contact.ISN_CONTACT);
            return true;

        }


        /// <summary>
        /// Fills in only the local fields that are blank and leaves filled ones alone. Neither
        /// these fill-ins nor a DELETED change are listed, so the result is true only when an
        /// identity code is newly assigned.
        /// </summary>
        private bool SynchronizeContact(CONTACT_Entity contact, SyncContact syncContact)
        {
            AppTrace.Info("Синхронизация контакта.");
            var changes = new List<string>();

            var officialPerson = syncContact.Contact.OfficialPerson;
            var department = syncContact.Contact.Department;

            if (officialPerson != null)
            {
                if (string.IsNullOrWhiteSpace(contact.SURNAME) && !string.IsNullOrWhiteSpace(officialPerson.FIO))
                {
                    contact.SURNAME = officialPerson.FIO;
                }
                if (string.IsNullOrWhiteSpace(contact.DUTY) && !string.IsNullOrWhiteSpace(officialPerson.Post))
                {
                    contact.DUTY = officialPerson.Post;
                }
            }
            
            if (department != null)
            {
                if (string.IsNullOrWhiteSpace(contact.DEPARTMENT) && !string.IsNullOrWhiteSpace(department.Name))
                {
                    contact.DEPARTMENT = department.Name;
                }
            }
            
            if (contact.DELETED != (syncContact.ContactInfo.Deleted ? 1 : 0))
            {
                contact.DELETED = syncContact.ContactInfo.Deleted ? 1 : 0;
            }
            // Binds the incoming identity code, so the next batch finds this contact in stage 1.
            if (SyncHelper.UpdateGlobalID(contact, syncContact, SyncHelper.IDENTITY_CODE))
            {
                changes.Add("Присвоен идент.код ДЛ");
            }

            //вывод для отчета
            if (changes.Count != 0)
            {
                _reportBuilder.AddContactResult(syncContact, changes);
                WriteProtMessage(contact.ISN_CONTACT);
                return true;
            }
            else return false;           

        }



        /// <summary>
        /// Creates a contact under the sender through ClassifHelper.AppendContact, registered in
        /// the shared Changes set, and fills it from the incoming data.
        /// </summary>
        private void AddContact(SyncContact syncContact, Changes changes)
        {
            AppTrace.Info("Создание контакта.");

            // Stage 3 returns null for this same case, so an incoming contact with neither person
            // nor department always ends up here.
            if (syncContact.Contact.OfficialPerson == null && syncContact.Contact.Department == null)
            {
                /// если должна быть возможность добавлять контакты без подразделения и должности, удалить этот блок
                AppTrace.Info("Нет данных о контакте.");
                return;
            }
            var contact = ClassifHelper.AppendContact(_sender, changes);
            // The protocol record is written with the new ISN right after creation, before the
            // fields are filled.
            WriteProtMessage(contact.ISN_CONTACT);
            contact.ISN_ORGANIZ = _sender.ISN_NODE;
            // The mail format is copied from the sender organization's own contact settings.
            contact.MAIL_FORMAT = _sender.SpecContact.MAIL_FORMAT;
            if (syncContact.Contact.OfficialPerson != null)
            {
                contact.SURNAME = syncContact.Contact.OfficialPerson.FIO;
                contact.DUTY = syncContact.Contact.OfficialPerson.Post;
            }

            if (syncContact.Contact.Department != null)
                contact.DEPARTMENT = syncContact.Contact.Department.Name;

            contact.NOTE = "Добавлен при автоматической синхронизации СЭВ";

            _reportBuilder.AddContactResult(syncContact, new List<string> { "Добавлен" });

            // Both associations are set last, after the contact exists, so later stage 1 and stage
            // 2 lookups can find it.
            SyncHelper.UpdateGlobalID(contact, syncContact, SyncHelper.IDENTITY_CODE);
            SyncHelper.UpdateGlobalID(contact, syncContact, SyncHelper.CONTACT);
        }

        /// <summary>
        /// Each non-empty local field must equal the incoming value, ignoring case. A missing
        /// incoming part counts as an empty string, and an empty local field always passes. For
        /// example, a local DUTY "Director" passes against Post "director" but fails when the
        /// incoming person is absent.
        /// </summary>
        private bool ValidateContact(CONTACT_Entity contact, SyncContact syncContact)
        {
            string officialPerson = syncContact.Contact.OfficialPerson == null ? string.Empty : syncContact.Contact.OfficialPerson.FIO;
            if (!string.IsNullOrEmpty(contact.SURNAME) && string.Compare(contact.SURNAME, officialPerson, true) != 0)
            {
                AppTrace.Info("Контакт не прошел проверку: {0} не равно {1}", contact.SURNAME, officialPerson);
                return false;
            }

            string post = syncContact.Contact.OfficialPerson == null ? string.Empty : syncContact.Contact.OfficialPerson.Post;
            if (!string.IsNullOrEmpty(contact.DUTY) && string.Compare(contact.DUTY, post, true) != 0)
            {
                //при расхождении должности выдается информация о конфликте
                AppTrace.Info("Контакт не прошел проверку: {0} не равно {1}", contact.DUTY, post);
                return false;
            }
            
            string department = syncContact.Contact.Department == null ? string.Empty : syncContact.Contact.Department.Name;
            if (!string.IsNullOrEmpty(contact.DEPARTMENT) && string.Compare(contact.DEPARTMENT, department, true) != 0)
            {
                AppTrace.Info("Контакт не прошел проверку: {0} не равно {1}", contact.DEPARTMENT, department);
                return false;
            }

            AppTrace.Info("Контакт прошел проверку");

            return true;
        }
        
        //вместо использования шаблонной функции
        private void WriteProtMessage(long isn)
        {
            // All arguments are fixed except aRef_Isn, which carries the contact ISN. The command
            // is run through the current work context.
            CmdArguments prot_args = new CmdArguments();
            prot_args.Add("aTable_Id", "A");
            prot_args.Add("aOper_Id", "U");
            prot_args.Add("aSuboper_Id", "U");
            prot_args.Add("aOper_Describe", "CON");
            prot_args.Add("aRef_Isn", isn);
            prot_args.Add("aOper_Comment", "СЭВ");

            WorkContext.Current.Head.Execute("WRITE_PROT", prot_args);
        }



        /// <summary>
        /// Treats null as empty, trims both values and ignores case. For example, " Иванов" against
        /// "иванов" gives false, and null against "  " also gives false.
        /// </summary>
        private bool StringsDiffer(String source, String target)
        {

            source = source ?? "";
            target = target ?? "";
            return string.Compare(source.Trim(), target.Trim(), true) != 0;
        }

        //datamodel

        private List<long> GetIsnsByGlobalID(string globalID, string objectName)
        {
            AppTrace.Info("Загрузка ассоциации по GLOBAL_ID={0}", globalID);
            // Materialized into a List so that callers can use Contains and Count on it several
            // times without querying again.
            return AssociationHelper.Isns(globalID, objectName).ToList();
        }

    }

}
