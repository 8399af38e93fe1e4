/*
 * Applies a repeated e-mail passport to a card that is already registered and loaded for edit.
 * Execute creates one Update and runs its steps, which handle the correspondent's number and date,
 * the addressees, the files and each resolution task, and then calls Finish. Each step compares
 * passport data with the card and changes only what differs; it logs each change in a shared
 * document protocol and counts it as applied. Anything that cannot be matched goes into the shared
 * result and counts as missed. Finish saves the card only when something was applied, and it sets
 * the result state from the two counters.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.XSD.Email;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Contact = Briraria.Delo.XSD.Contact;

namespace Briraria.Delo.Sev.Email;

/// <summary>
/// Досылка реквизитов по электронной почте: применяет повторное сообщение к уже зарегистрированной
/// РК. Номер и дата у корреспондента, адресаты (DOC_WHO), файлы и резолюции берутся из паспорта
/// там, где он их несет; каждое изменение пишется в протокол, а ненайденное попадает в результат.
/// </summary>
public static class EmailUpdateMessage
{
    private const string ResolutionKind = "Резолюция";

    public static EmailDocumentUpdateResult Execute(DOC_RC_Ref duplicateDoc, PassportType mailPassport, int? messageType, DateTime? receiveDate,
        string tempDirectoryPath, string ownerOrganizDue, long isnCabinet, string cardID, string receiveParams)
    {
        // The save context carries the caller's card and cabinet, and LoadForEdit makes the card's
        // lists editable for the steps that follow.
        var helper = new DOC_RC_Helper
        {
            DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(duplicateDoc),
            ViewContext = new DOC_RCSaveContext { CURRENT_CARD = cardID, CURRENT_CAB = isnCabinet },
        };
        var update = new Update(helper, ownerOrganizDue, receiveDate);
        update.Number(mailPassport.Document);
        update.DocumentWho(mailPassport.Document.Addressee);
        // Only expansion files with Type greater than zero are offered, and only tasks of
        // ResolutionKind are applied as resolutions.
        update.Files(mailPassport.Expansion.File.Where(f => f.Type > 0), tempDirectoryPath);
        foreach (var task in mailPassport.Document.Task.Where(t => t.Kind == ResolutionKind))
        {
            update.Resolution(task);
        }
        // Finish must come last, because it writes the protocol and saves everything the earlier
        // steps changed.
        return update.Finish();
    }

    /// <summary>
    /// Одна досылка: РК, протокол, результат и счетчики принятого и непринятого.
    /// </summary>
    private sealed class Update
    {
        private readonly EmailDocumentUpdateResult _result = new EmailDocumentUpdateResult();
        private readonly DOC_RC_Helper _helper;
        /// <summary>
        /// The owner organization's department link bounds the search for persons and is also the
        /// branch the finder is constructed with.
        /// </summary>
        private readonly DEPARTMENT_Entity _branch;
        private readonly BaseImportHelper _finder;
        private readonly string _ownerDue;
        private readonly string _sender;
        private readonly DateTime? _receiveDate;
        private readonly EmailFileProtocol _protocol;
        /// <summary>
        /// Each accepted change counts once here; the unchanged items that are skipped are not
        /// counted.
        /// </summary>
        private int _applied;
        /// <summary>
        /// Each rejected item counts once here; Finish combines this with _applied, so 2 applied
        /// and 1 missed gives Partial.
        /// </summary>
        private int _missed;

        public Update(DOC_RC_Helper helper, string ownerDue, DateTime? receiveDate)
        {
            _helper = helper;
            _ownerDue = ownerDue;
            _receiveDate = receiveDate;
            _branch = ClassifHelper.GetDepartmentLinkFromOrganization(ownerDue);
            _finder = new BaseImportHelper(null, _branch);
            // The protocol sender is the name of the correspondent with the lowest ORDERNUM, or
            // null when the card has none.
            _sender = helper.DocRc.REF_CORRESP_List.OrderBy(c => c.ORDERNUM).FirstOrDefault()?.ORGANIZ_Ref?.Entity?.CLASSIF_NAME;
            _protocol = NewProtocol(ProtocolType.DOCUMENT);
        }

        private EmailFileProtocol NewProtocol(ProtocolType type) =>
            new EmailFileProtocol(type, _receiveDate ?? DateTime.Now, _sender, _receiveDate, null);

        /// <summary>
        /// Номер и дата документа у корреспондента (первый корреспондент РК).
        /// </summary>
        public void Number(PassportDocumentType document)
        {
            // This is the same correspondent as _sender; a card without correspondents leaves
            // Number with nothing to change.
            var corresp = _helper.DocRc.REF_CORRESP_List.OrderBy(c => c.ORDERNUM).FirstOrDefault();
            if (corresp == null)
            {
                return;
            }
            // A null passport value keeps the card's value; RegNumber "15" with RegDate null
            // changes only the number. When both values end up equal, nothing is logged or
            // counted.
            var number = document.RegNumber ?? corresp.CORRESP_NUM;
            var date = document.RegDate ?? corresp.CORRESP_DATE;
            if (number == corresp.CORRESP_NUM && date == corresp.CORRESP_DATE)
            {
                return;
            }
            _protocol.DocumentNumberChanged(corresp.CORRESP_NUM, number, corresp.CORRESP_DATE, date);
            corresp.CORRESP_NUM = number;
            corresp.CORRESP_DATE = date;
            // Only the number is copied to the card's SENDER_NUM; the date stays on the
            // correspondent.
            _helper.DocRc.SENDER_NUM = number;
            _applied++;
        }

        /// <summary>
        /// Кому: ДЛ своей организации; ненайденные попадают в результат и в его отчет.
        /// </summary>
        public void DocumentWho(List<OfficialPersonType> addressees)
        {
            foreach (var person in addressees)
            {
                // Deleted persons are excluded here. A person who is not found is reported twice,
                // in the DOC_WHO list and in the general list of persons read by the report.
                var dep = FindPerson(person, false);
                if (dep == null)
                {
                    _result.OfficialPersonDocWho.Add(ResultPerson(person));
                    _result.OfficialPerson.Add(ResultPerson(person));
                    _protocol.DocumentWhoNotFound(person);
                    _missed++;
                }
                else if (!_helper.DocRc.DOC_WHO_List.Exists(w => w.DUE_PERSON == dep.DUE))
                {
                    _helper.Append_DOC_WHO(dep.Ref);
                    _protocol.DocumentWhoAdded(dep.CLASSIF_NAME);
                    _applied++;
                }
            }
        }

        /// <summary>
        /// Файлы РК: новый файл добавляется с учетом ограничений группы документов, файл с тем же
        /// именем и другим содержимым становится новой версией, с тем же содержимым пропускается.
        /// </summary>
        public void Files(IEnumerable<ExpansionFileType> files, string directory)
        {
            var doc = _helper.DocRc;
            // The constraint starts from the card's current files, so the group's extension and
            // size limits take the existing attachments into account.
            var constraint = new DGFileConstraintHelper
            {
                Category = "DOC_RC",
                DueDocGroup = doc.DUE_DOCGROUP,
                SourceList = doc.REF_FILE_List.Select(rf => new FileItem { Isn = rf.ISN_REF_FILE, isNew = false, Name = rf.DESCRIPTION, Size = rf.FILESIZE }).ToList()
            };
            foreach (var xFile in files)
            {
                var path = Path.Combine(directory, xFile.Name);
                if (!File.Exists(path))
                {
                    continue; // не выгружен из БД – предупреждение уже записано
                }
                var contents = File.ReadAllBytes(path);
                // Files are matched by DESCRIPTION and deleted links are ignored, so a deleted
                // file with the same name leads to a new attachment.
                var refFile = doc.REF_FILE_List.FirstOrDefault(f => f.DESCRIPTION == xFile.Name && f._State != EntityStateEnum.Deleted);
                if (refFile != null)
                {
                    using (var stored = new MemoryStream())
                    {
                        RefFileHelper.GetContents(refFile, stored);
                        // Identical bytes mean the file was already received, so it is skipped
                        // without logging or counting.
                        if (stored.ToArray().SequenceEqual(contents))
                        {
                            continue;
                        }
                    }
                    // Different content with the same name replaces the content of the existing
                    // link and is logged as a new version.
                    RefFileHelper.SetContents(refFile, new MemoryStream(contents));
                    _protocol.FileVersionAdded(xFile.Name, false);
                    _applied++;
                    continue;
                }

                // The negative Isn keeps new items apart from loaded ones; with three files in
                // SourceList, the new item gets -4.
                var item = new FileItem { Isn = -1 - constraint.SourceList.Count, Name = xFile.Name, isNew = true, Size = RefFileHelper.CalculateRefFileSize(contents.Length) };
                // The extension is checked before AppendItem applies the size limit, so a file
                // with a wrong extension is reported only under extension.
                if (!constraint.CheckFileExt(item))
                {
                    _result.DocFileExtension.Add(new XSD.FileName { Name = xFile.Name });
                    _protocol.FileExtension(2, 4, xFile.Name);
                    _missed++;
                    continue;
                }
                if (!constraint.AppendItem(item))
                {
                    _result.DocFileSize.Add(new XSD.FileName { Name = xFile.Name });
                    _protocol.FileSize(2, 5, xFile.Name);
                    _missed++;
                    continue;
                }
                refFile = _helper.Append_REF_FILE(path);
                refFile.DESCRIPTION = xFile.Name;
                RefFileHelper.SetContents(refFile, new MemoryStream(contents));
                _helper.ApplyDefaultRefFileRules(refFile);
                _protocol.FileAdded(xFile.Name, false);
                _applied++;
            }
        }

        /// <summary>
        /// Резолюция: новая добавляется, полученная ранее редактируется, а содержащая отчет
        /// исполнителя добавляется в новой редакции. Без найденного автора резолюция пропускается.
        /// </summary>
        public void Resolution(PassportTaskType task)
        {
            // The author must be a current person, whereas executors are searched including
            // deleted persons so that those can be reported separately.
            var author = FindPerson(task.Author, false);
            if (author == null)
            {
                PersonNotFound(task.Author);
                return;
            }
            // Executors are resolved before the existing resolution is looked up, so their misses
            // are recorded even when the resolution turns out to be unchanged.
            var executors = Executors(task);
            // An empty task ID always creates a new resolution. Otherwise the resolutions linked
            // to the ID are loaded, those of other cards are dropped, and the one with the highest
            // ISN_RESOLUTION is taken.
            var res = string.IsNullOrEmpty(task.ID) ? null : AssociationHelper.ResolutionRef(task.ID, _ownerDue)
                .Select(r => EntityHelper.LoadForEdit<RESOLUTION_Entity>(r))
                .Where(r => r != null && r.ISN_REF_DOC == _helper.DocRc.ISN_DOC)
                .OrderByDescending(r => r.ISN_RESOLUTION)
                .FirstOrDefault();
            if (res == null)
            {
                AddResolution(task, author, executors);
                _protocol.ResolutionAdded(author.CLASSIF_NAME, task.Date);
            }
            else if (res.DUE == author.DUE && res.RESOLUTION_TEXT == task.TaskText && res.PLAN_DATE == task.PlanDate
                && (task.Date == null || task.Date == res.RESOLUTION_DATE)
                && executors.Count == res.REPLY_List.Count && executors.All(e => res.REPLY_List.Exists(r => r.DUE == e.Dep.DUE && r.MAIN_FLAG == Convert.ToInt32(e.Responsible))))
            {
                return;
            }
            else if (res.REPLY_List.Exists(r => r.REPLY_DATE != null || !string.IsNullOrEmpty(r.REPLY_TEXT)))
            {
                // Поручение с отчетом исполнителя недоступно для редактирования – новая редакция.
                var version = AddResolution(task, author, executors);
                // The old resolution stays as it is, and its author, item number, date and ISN are
                // written to the new version's protocol.
                new EmailFileProtocol(res.AUTHOR_Ref?.Entity?.CLASSIF_NAME, res.ITEM_NUMBER, res.RESOLUTION_DATE, res.ISN_RESOLUTION)
                    .WriteToProtocolFile(_helper.CreateResolutionHelper(version));
                _protocol.ResolutionVersionAdded(author.CLASSIF_NAME, task.Date);
            }
            else
            {
                ChangeResolution(res, task, author, executors);
                _protocol.ResolutionChanged(author.CLASSIF_NAME, task.Date);
            }
            // Each of the three changing branches counts as one applied change, whatever the
            // number of fields changed.
            _applied++;
        }

        private RESOLUTION_Entity AddResolution(PassportTaskType task, DEPARTMENT_Entity author, List<TaskExecutor> executors)
        {
            var resHelper = _helper.CreateResolutionHelper();
            var res = resHelper.Create(1, null);
            res.DUE = author.DUE;
            res.RESOLUTION_TEXT = task.TaskText;
            res.RESOLUTION_DATE = task.Date;
            res.PLAN_DATE = task.PlanDate;
            // SEND_DATE is the local time of applying, not a value from the passport.
            res.SEND_DATE = DateTime.Now;
            foreach (var executor in executors)
            {
                // MAIN_FLAG is 1 for a responsible executor and 0 otherwise.
                resHelper.Append_REPLY_Department(executor.Dep.Ref).MAIN_FLAG = Convert.ToInt32(executor.Responsible);
                if (executor.Organization != null)
                {
                    _protocol.ExternalExecutor(executor.Organization, author.CLASSIF_NAME, task.Date);
                }
            }
            if (!string.IsNullOrEmpty(task.ID))
            {
                AssociationHelper.AssignUID(res.Ref.GetEntityName(), res.ISN_RESOLUTION, task.ID, _ownerDue);
            }
            return res;
        }

        private void ChangeResolution(RESOLUTION_Entity res, PassportTaskType task, DEPARTMENT_Entity author, List<TaskExecutor> executors)
        {
            var resHelper = _helper.CreateResolutionHelper(res);
            // Field changes get their own protocol, which is written to the resolution only if
            // something was logged.
            var log = NewProtocol(ProtocolType.RESOLUTION);
            // The responsible executors are captured before any reply is touched, so the protocol
            // can show the list before and after.
            var responsible = Responsible(res);
            if (res.DUE != author.DUE)
            {
                log.AuthorChanged(res.AUTHOR_Ref?.Entity?.CLASSIF_NAME, author.CLASSIF_NAME);
                res.DUE = author.DUE;
            }
            // A passport without a date keeps the resolution's date.
            if (task.Date != null && task.Date != res.RESOLUTION_DATE)
            {
                log.DateChanged(res.RESOLUTION_DATE, task.Date);
                res.RESOLUTION_DATE = task.Date;
            }
            if (task.TaskText != res.RESOLUTION_TEXT)
            {
                log.TextChanged(res.RESOLUTION_TEXT, task.TaskText);
                res.RESOLUTION_TEXT = task.TaskText;
            }
            if (task.PlanDate != res.PLAN_DATE)
            {
                log.PlanDateChanged(res.PLAN_DATE, task.PlanDate);
                res.PLAN_DATE = task.PlanDate;
            }
            // ToList fixes the set before states change; replies whose DUE is not among the
            // executors are marked Deleted rather than removed from the list.
            foreach (var reply in res.REPLY_List.Where(r => !executors.Exists(e => e.Dep.DUE == r.DUE)).ToList())
            {
                reply._State = EntityStateEnum.Deleted;
                log.ExecutorRemoved(reply.PERSON_Ref.Entity?.CLASSIF_NAME, reply.MAIN_FLAG == 1);
            }
            foreach (var executor in executors.Where(e => !res.REPLY_List.Exists(r => r.DUE == e.Dep.DUE)))
            {
                resHelper.Append_REPLY_Department(executor.Dep.Ref).MAIN_FLAG = Convert.ToInt32(executor.Responsible);
                log.ExecutorAdded(executor.Dep.CLASSIF_NAME, executor.Responsible);
            }
            // MAIN_FLAG is recomputed for every remaining reply, including those just added, so a
            // responsible flag moved between existing executors is applied as well.
            foreach (var reply in res.REPLY_List.Where(r => r._State != EntityStateEnum.Deleted))
            {
                reply.MAIN_FLAG = Convert.ToInt32(executors.Exists(e => e.Dep.DUE == reply.DUE && e.Responsible));
            }
            log.ReplyExecutorsChanged(responsible, Responsible(res));
            if (log.Changed)
            {
                log.WriteToProtocolFile(resHelper);
            }
            // The resolution is registered with the card's changes, so Finish saves it together
            // with the card.
            _helper.Changes.Put(res);
        }

        /// <summary>
        /// Ответственные исполнители резолюции через запятую, для протокола.
        /// </summary>
        private static string Responsible(RESOLUTION_Entity res) => string.Join(", ", res.REPLY_List
            .Where(r => r.MAIN_FLAG == 1 && r._State != EntityStateEnum.Deleted).Select(r => r.PERSON_Ref.Entity?.CLASSIF_NAME));

        /// <summary>
        /// Исполнители резолюции: ДЛ своей организации или представители чужой. Ненайденные,
        /// логически удаленные и повторные в резолюцию не попадают.
        /// </summary>
        private List<TaskExecutor> Executors(PassportTaskType task)
        {
            // Repeated executors are gathered here and reported once after the loop.
            var executors = new List<TaskExecutor>();
            var repeated = new List<OfficialPersonType>();
            foreach (var xExecutor in task.Executor)
            {
                var xOrg = xExecutor.Organization;
                var person = xExecutor.OfficialPerson ?? xOrg?.OfficialPerson;
                // A foreign organization is looked up by its short name only.
                var org = xOrg == null ? null : _finder.GetClassif<ORGANIZ_CL_Entity>(null, null, xOrg.ShortName);
                if (xOrg != null && org == null)
                {
                    _result.Organization.Add(new TaskOrganizationType { FullName = xOrg.FullName, ShortName = xOrg.ShortName });
                    _protocol.OrganizationNotFound(xOrg.ShortName);
                    _missed++;
                    continue;
                }

                DEPARTMENT_Entity dep;
                string external = null;
                // Without an organization, or with the owner's own one, the executor must be a
                // person of the owner; an entry without a person sets OwnerIsExternalExecutor and
                // is not counted as missed.
                if (org == null || org.DUE == _ownerDue)
                {
                    if (person == null)
                    {
                        _result.OwnerIsExternalExecutor = true;
                        continue;
                    }
                    // Deleted persons are included, so DELETED == 1 can be reported separately
                    // rather than as not found.
                    dep = FindPerson(person, true);
                    if (dep == null)
                    {
                        PersonNotFound(person);
                        continue;
                    }
                    if (dep.DELETED == 1)
                    {
                        _result.HasDeletedExecutor = true;
                        _protocol.ExecutorDeleted(new TaskOrganizationType { ShortName = new ORGANIZ_CL_Ref(_ownerDue).Entity?.CLASSIF_NAME, OfficialPerson = person });
                        _missed++;
                        continue;
                    }
                }
                else
                {
                    // For another organization the executor is that organization's contact,
                    // converted below to a department so it can become a reply.
                    var contactRef = _finder.GetContact(new ORGANIZ_CL_Ref(org.DUE), ToContact(person));
                    if (contactRef == null)
                    {
                        _result.Organization.Add(new TaskOrganizationType { FullName = xOrg.FullName, ShortName = xOrg.ShortName, OfficialPerson = ResultPerson(xOrg.OfficialPerson) });
                        _protocol.ContactNotFound(xOrg.ShortName, person);
                        _missed++;
                        continue;
                    }
                    dep = contactRef.Contact2Department().Entity;
                    external = org.CLASSIF_NAME;
                }

                // Duplicates are detected by DUE; the first occurrence keeps its responsible flag,
                // and later ones are reported but not counted as missed.
                if (executors.Exists(e => e.Dep.DUE == dep.DUE))
                {
                    // When the passport gives no person, the repeated entry is named after the
                    // department that was found.
                    repeated.Add(ResultPerson(person ?? new OfficialPersonType { Name = dep.CLASSIF_NAME }));
                    continue;
                }
                executors.Add(new TaskExecutor(dep, xExecutor.Responsible, external));
            }
            if (repeated.Any())
            {
                _result.RepeatedExecutor.AddRange(repeated);
                _protocol.RepeatedExecutor(repeated);
            }
            return executors;
        }

        private void PersonNotFound(OfficialPersonType person)
        {
            _result.OfficialPerson.Add(ResultPerson(person));
            _protocol.DepartmentNotFound(new List<OfficialPersonType> { person });
            _missed++;
        }

        /// <summary>
        /// ДЛ паспорта для результата: Official заполняется всегда, как в UIServiceOperations,
        /// потому что отчет его читает, а в паспорте его может не быть.
        /// </summary>
        private static OfficialPersonType ResultPerson(OfficialPersonType person) => person == null ? null
            : new OfficialPersonType { Name = person.Name, Official = person.Official ?? new OfficialType() };

        /// <summary>
        /// ДЛ своей организации: поиск модуля по ФИО, должности и подразделению.
        /// </summary>
        private DEPARTMENT_Entity FindPerson(OfficialPersonType person, bool includeDeleted) =>
            _finder.GetOfficialPerson(ToContact(person), _branch, includeDeleted);

        /// <summary>
        /// Department is filled only from a non-empty department name; a null person gives a
        /// contact with neither part set.
        /// </summary>
        private static Contact ToContact(OfficialPersonType person) => new Contact
        {
            OfficialPerson = person == null ? null : new Briraria.Delo.XSD.OfficialPerson { FIO = person.Name, Post = person.Official?.Post },
            Department = string.IsNullOrEmpty(person?.Official?.Department) ? null : new Briraria.Delo.XSD.Department { Name = person.Official.Department },
        };

        /// <summary>
        /// Сохраняет РК с протоколом и определяет состояние досылки.
        /// </summary>
        public EmailDocumentUpdateResult Finish()
        {
            // When nothing was applied, no protocol is written and the card is not saved, so a
            // passport made only of misses leaves the card as it was.
            if (_applied > 0)
            {
                if (_protocol.Changed)
                {
                    _protocol.WriteToProtocolFile(_helper);
                }
                _helper.Changes.Put(_helper.DocRc);
                _helper.Changes.Save();
            }
            // Zero applied gives None even when items were missed; otherwise any miss gives
            // Partial, and no misses gives Full.
            _result.State = _applied == 0 ? EmailDocumentUpdateState.None
                : _missed > 0 ? EmailDocumentUpdateState.Partial : EmailDocumentUpdateState.Full;
            return _result;
        }
    }

    /// <summary>
    /// Исполнитель резолюции: ДЛ, признак ответственного и внешняя организация, если он ее представитель.
    /// </summary>
    private sealed class TaskExecutor
    {
        /// <summary>
        /// An immutable record of one accepted executor, built only after the duplicate check.
        /// </summary>
        public TaskExecutor(DEPARTMENT_Entity dep, bool responsible, string organization)
        {
            Dep = dep;
            Responsible = responsible;
            Organization = organization;
        }

        public DEPARTMENT_Entity Dep { get; }
        public bool Responsible { get; }
        public string Organization { get; }
    }
}
