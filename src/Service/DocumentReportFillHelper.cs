/*
 * Applies an incoming SEV notification (the parsed ReportInfo) to the registration card of a sent
 * document. It records or replaces SEV_REPORT rows keyed by the card's ISN_DOC, the message's
 * ReturnID and an event kind, and can also mark matching REF_SEND addressees and the REPLY rows of
 * resolutions. Report files are read from _reportDirectory through ResourcePath. Every edit is
 * queued in _docRcHelper.Changes and is written only by SaveChanges, so the other public methods
 * must run before it. Hard problems throw through Err or Collision, while soft ones are collected
 * in Warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.Sev.XSD.Rule;
using System.IO;
using Task = Briraria.Delo.XSD.Task;
using Briraria.Delo96.Api;
using Briraria.Delo.Utils;
using System.Security.Cryptography;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Uses members it does not declare, so they come from BaseImportHelper: GetContact,
    /// GetClassif, ValidateLength, CollisionHandler, _ownerOrganizationRef and
    /// _senderOrganizationRef.
    /// </summary>
    internal class DocumentReportFillHelper : BaseImportHelper
    {
        /// <summary>
        /// Parsed message: header (time, ReturnID, sender, resources), notification parts, task
        /// list and document list.
        /// </summary>
        private ReportInfo _info;
        private DOC_RC_Helper _docRcHelper;
        /// <summary>
        /// Switches that decide whether MarkDocRc marks addressees and executors, and whether
        /// executor files are attached.
        /// </summary>
        private ReceiveReportConfig _config;
        private string _reportDirectory;
        /// <summary>
        /// Stays null until Warn first fires; after that it holds the warning messages joined by
        /// newlines.
        /// </summary>
        internal string Warning { get; private set; }

        /// <summary>
        /// Shared by all instances: named fragments ($contact, $citizen, $Date, the label template)
        /// that the FormatExpression.Format patterns below refer to by name.
        /// </summary>
        private static DataScope _Templates;

        internal DocumentReportFillHelper(DOC_RC_Helper hlpr, string reportDirectory, ReportInfo reportInfo,
            ReceiveReportConfig config, DEPARTMENT_Entity owner, ORGANIZ_CL_Ref sender)
            : base(config.Contact, owner)
        {
            _docRcHelper = hlpr;
            _reportDirectory = reportDirectory;
            _info = reportInfo;
            _config = config;
            Warning = null;

            // The null check and the filling are not locked, so two threads constructing the first
            // helpers at once can both fill templates; each publishes its scope only once filled.
            if (_Templates == null)
            {
                var templates = new DataScope();
                // The $encode entry and the fragments travel to FormatExpression together in one
                // scope.
                templates.PutValue("$encode", "html");
                templates.PutValue("$contact", "{Contact=>{OfficialPerson.FIO}{br( - )}{OfficialPerson.Post}{br( - )}{Department.Name}{br( - )}{Organization.ShortName}}");
                templates.PutValue("$citizen", "{PrivatePerson=>{FIO}{br( - )}{Address=>{Settlement} }}");
                templates.PutValue("$label$template", "<label>{.}</label>");
                templates.PutValue("$Date", "{Date: (dd\\/MM\\/yyyy HH:mm)}");
                _Templates = templates;
            }
            // Stored after the base constructor so that Append can tag every new SEV_REPORT with
            // the sender organisation.
            _senderOrganizationRef = sender;
        }

        /// <summary>
        /// Only validates the card: at least one REF_SEND must be linked to the message's ReturnID,
        /// otherwise Err throws and processing stops.
        /// </summary>
        internal void FindInitialDoc()
        {
            AppTrace.Verbose("Загрузка доклада в документ {0}", _docRcHelper.DocRc.ISN_DOC);
            if (REF_SENDbyRETURN_ID().FirstOrDefault() == null)
            {
                Err("У документа нет адресатов ожидающих полученный доклад(RETURN_ID)");
            }
        }

        /// <summary>
        /// Iterator: the query runs only when enumeration starts. Callers take FirstOrDefault, so
        /// when several stored rows match, the first row in search order is used.
        /// </summary>
        private IEnumerable<SEV_REPORT_Entity> Previous(SevEventIsn ev)
        {
            var qrReports = new Query<SEV_REPORT_Entity>();
            qrReports.SetCriterion<long>(r => r.ISN_DOC, _docRcHelper.DocRc.ISN_DOC);
            qrReports.SetCriterion<string>(r => r.RETURN_ID, _info.Header.ReturnID);
            qrReports.SetCriterion<long>(r => r.ISN_REPORT_EVENT, (long)ev);
            var previousReports = EntityHelper.Search(qrReports);
            foreach (var report in previousReports)
                yield return report;

        }

        /// <summary>
        /// Creates a new row on the card for the sender. A null date falls back to the header time.
        /// INFO drops every " - &lt;sender short name&gt;" occurrence, so "A - B - Org" becomes "A
        /// - B" when the sender's short name is "Org", and null info becomes an empty string.
        /// </summary>
        private SEV_REPORT_Entity Append(SevEventIsn ev, DateTime? eventDate, string info, long? isn_resolution)
        {
            var report = _docRcHelper.Append_SEV_REPORT(_senderOrganizationRef);
            report.ISN_REPORT_EVENT = (long)ev;
            report.RETURN_ID = _info.Header.ReturnID;
            report.EVENT_DATE = eventDate ?? _info.Header.Time;
            report.INFO = (info ?? "").Replace(" - " + _info.Header.Sender.Contact.Organization.ShortName, "");
            report.ISN_RESOLUTION = isn_resolution;
            return report;
        }

        /// <summary>
        /// Snapshot of stored rows for this document and ReturnID, loaded by ReplaceReport.
        /// AppendIfNotCreated removes rows that match again, and ClearPreviosReport deletes those
        /// that remain.
        /// </summary>
        private List<SEV_REPORT_Entity> PreviosReports = new List<SEV_REPORT_Entity>();

        /// <summary>
        /// Appends first, so the new row gets the same INFO normalisation as stored rows, then
        /// compares event, date and INFO. If there is a match, the new row is withdrawn from
        /// Changes and the stored row is taken out of the snapshot, so it survives. For example, a
        /// forwarding repeated unchanged keeps its old row, while a changed date gives a new row.
        /// </summary>
        private SEV_REPORT_Entity AppendIfNotCreated(SevEventIsn ev, DateTime? eventDate, string info, long? isn_resolution)
        {
            var newReport = Append(ev, eventDate, info, isn_resolution);

            var equals = PreviosReports.FirstOrDefault(report => report.ISN_REPORT_EVENT == newReport.ISN_REPORT_EVENT && report.EVENT_DATE == newReport.EVENT_DATE && report.INFO == newReport.INFO);
            if (equals != null)
            {
                _docRcHelper.Changes.Remove(newReport);

                PreviosReports.Remove(equals);
                return equals;
            }

            return newReport;

        }

        /// <summary>
        /// Edits the first stored row of the event, reloaded for edit, or appends one when none
        /// exists. eventDate must have a value, because .Value throws otherwise. Info is set
        /// directly, so no sender suffix is stripped here.
        /// </summary>
        private SEV_REPORT_Entity ReplaceFirst(SevEventIsn ev, DateTime? eventDate, string info)
        {
            var rep = Previous(ev).FirstOrDefault()?.Reload(LoadOptions.ForEdit);
            if (rep == null)
                rep = Append(ev, null, null, null);
            rep.EVENT_DATE = eventDate.Value;
            rep.INFO = info;
            _docRcHelper.Changes.Put(rep);
            return rep;
        }

        /// <summary>
        /// Returns false when the message is older than the stored row of its kind, and nothing is
        /// queued then. Otherwise it queues the rows for the message type and the ExamenResult row,
        /// and returns true.
        /// </summary>
        internal bool LoadSEV_REPORT()
        {
            var lastEventTime = _info.Header.Time;
            // Drops fractions of a second and keeps only date and time to the second, so
            // 10:00:00.700 compares as 10:00:00 against stored EVENT_DATE values.
            lastEventTime = new DateTime(lastEventTime.Year, lastEventTime.Month, lastEventTime.Day, lastEventTime.Hour, lastEventTime.Minute, lastEventTime.Second);

            switch (_info.Header.MessageType)
            {
                case DocumentMessageType.Receipt:
                    // A receipt is skipped only when the stored delivery row is dated strictly
                    // earlier. An equal or later stored date is replaced with this reception time.
                    SEV_REPORT_Entity deliveryReport = Previous(SevEventIsn.Frid_ReportDelivery).FirstOrDefault();

                    if (deliveryReport != null)
                        if (deliveryReport.EVENT_DATE < lastEventTime)
                            {
                                AppTrace.Info($"Доклад о доставке не заменён, потому что зарегистрирован более ранний");
                            return false;
                        }

                    ReplaceReception();
                    break;
                case DocumentMessageType.Failure:
                    // A failure is skipped when the stored failure row is later than this message.
                    SEV_REPORT_Entity failRegReport = Previous(SevEventIsn.Frid_ReportFailure).FirstOrDefault();
                    if (failRegReport != null)
                        if (failRegReport.EVENT_DATE > lastEventTime)
                            {
                            AppTrace.Info($"Доклад об отказе в регистрации не заменён, потому что сообщение устарело");
                            return false;
                        }

                    ReplaceFailure();
                    break;
                case DocumentMessageType.Report:
                    // Compares with the ExamenResult row that every accepted message moves
                    // forward, so a report older than the last processed message is ignored.
                    SEV_REPORT_Entity newExamenDateReport = Previous(SevEventIsn.ExamenResult).FirstOrDefault();
                    if (newExamenDateReport != null)
                        if (newExamenDateReport.EVENT_DATE > lastEventTime)
                        {
                            AppTrace.Info($"Доклады о работе с документом не заменены, потому что сообщение устарело");
                            return false;
                        }

                    ReplaceReport();
                    break;
                case DocumentMessageType.DocumentEditing:
                    // Editing adds a new row per message instead of replacing, so each accepted
                    // edit notification leaves its own DocumentEdited row.
                    SEV_REPORT_Entity Report = Previous(SevEventIsn.DocumentEdited).FirstOrDefault();
                    if (Report != null)
                        if (Report.EVENT_DATE > lastEventTime)
                        {
                            AppTrace.Info($"Доклад о редактировании документа не добавлен, потому что сообщение устарело");
                            return false;
                        }

                    AppendEditing();
                    break;
                // Other message types add no event row but still update the ExamenResult row
                // below.
                default:
                    break;
            }
            // Keeps the ExamenResult date from going back. With a stored 12:00 and an accepted
            // receipt stamped 11:59, the date stays 12:00. INFO receives the local processing
            // time.
            var lastEvent = Previous(SevEventIsn.ExamenResult).FirstOrDefault();
            if (lastEvent != null && lastEvent.EVENT_DATE > lastEventTime)
                lastEventTime = lastEvent.EVENT_DATE;
            // The "\\/" escape makes the slash literal instead of the culture's date separator, so
            // the text is always like 25/03/2024 14:05.
            ReplaceFirst(SevEventIsn.ExamenResult, lastEventTime, DateTime.Now.ToString("dd\\/MM\\/yyyy HH:mm"));
            return true;
        }

        private void ReplaceReception()
        {
            // Requires a reception time in the notification, because Value throws without one. The
            // date itself becomes the row's text.
            ReplaceFirst(SevEventIsn.Frid_ReportDelivery, _info.Notification.Reception.Value, _info.Notification.Reception.Value.ToString("dd\\/MM\\/yyyy HH:mm"));
        }

        private void ReplaceFailure()
        {
            // Requires a Failure part, since reason.Text is read without a check.
            var reason = _info.Notification.Failure;
            ReplaceFirst(SevEventIsn.Frid_ReportFailure, _info.Header.Time, string.Format("{0} {1}", _info.Header.Time.ToString("dd\\/MM\\/yyyy HH:mm"), reason.Text));
        }

        private void AppendEditing()
        {
            var edit = _info.Notification.Editing;
            Append(SevEventIsn.DocumentEdited, _info.Header.Time, string.Format("{0} {1}", _info.Header.Time.ToString("dd\\/MM\\/yyyy HH:mm"), edit.Text), null);
        }

        /// <summary>
        /// Order matters: the snapshot must load before the Append calls so that duplicates can be
        /// matched, and ClearPreviosReport must run last so that it deletes only rows no part of
        /// this message reproduced.
        /// </summary>
        private void ReplaceReport()
        {
            AppTrace.Info("Замена предыдущих SevReports");
            PreviosReports = LoadSevReports();
            ReplaceRegistration();
            Forwarding();
            Consideration();
            Report();
            Redirection();
            Answer();
            ClearPreviosReport();
        }

        /// <summary>
        /// All rows for this document and ReturnID, of every event kind.
        /// </summary>
        private List<SEV_REPORT_Entity> LoadSevReports()
        {
            var qrReports = new Query<SEV_REPORT_Entity>();
            qrReports.SetCriterion<long>(r => r.ISN_DOC, _docRcHelper.DocRc.ISN_DOC);
            qrReports.SetCriterion<string>(r => r.RETURN_ID, _info.Header.ReturnID);

            return EntityHelper.Search(qrReports);
        }

        private void ClearPreviosReport()
        {
            AppTrace.Info("Удаление предыдущих SevReports");
            // Only event codes above Frid_ResolutionPutting, other than ProjectRegistration, are
            // deleted. Lower codes, such as those kept by ReplaceFirst, stay untouched.
            foreach (var rep in PreviosReports.Where(r => r.ISN_REPORT_EVENT > (long)SevEventIsn.Frid_ResolutionPutting && r.ISN_REPORT_EVENT != (long)SevEventIsn.ProjectRegistration))
            {
                var reportForEdit = rep.Reload(LoadOptions.ForEdit);
                reportForEdit._State = EntityStateEnum.Deleted;
                _docRcHelper.Changes.Put(reportForEdit);
            }
        }

        /// <summary>
        /// Does nothing without a Registration part. The referenced document must be in
        /// DocumentList, because its registration number and date go into the text.
        /// </summary>
        private void ReplaceRegistration()
        {
            Registration regInf = _info.Notification.Registration;
            if (regInf == null)
                return;

            Document d = _info.DocumentList.Document.FirstOrDefault(doc => doc.DocumentID == regInf.DocumentID);
            ReplaceFirst(SevEventIsn.Frid_ResolutionPutting, regInf.SystemDate.Value, string.Format("{0:dd\\/MM\\/yyyy HH:mm} <label>за № </label>{1}<label> от </label>{2:dd\\/MM\\/yyyy}",
                regInf.SystemDate, d.RegistrationInfo.Number, d.RegistrationInfo.Date));
        }

        private void Forwarding()
        {
            foreach (Forwarding f in _info.Notification.Forwarding)
            {
               // Each forwarding needs a date, because Value throws when it is missing.
               AppendIfNotCreated(SevEventIsn.FridForwarding, f.Date.Value, FormatExpression.Format("{$contact}{$Date}", f, _Templates), null);
            }
        }

        private void Redirection()
        {
            foreach (Redirection r in _info.Notification.Redirection)
            {
                // A missing redirection date is passed as null and becomes the header time in
                // Append.
                AppendIfNotCreated(SevEventIsn.FridRedirection, r.Date, FormatExpression.Format("{$contact}{$citizen}{$Date}{Type.Name: ({0})}", r, _Templates), null);
            }
        }

        private void Consideration()
        {
            ResolutionTreeHelper rth = _docRcHelper.ResolutionTreeHelper;
            // The card's resolutions; only references found among them are accepted.
            List<RESOLUTION_Entity> all = rth.GetItems(ResolutionKind.Check, ResolutionFilter.Unsigned, null).ToList();                                    //Получение списка всех резолюций, к документу. В них будет идти поиск поручения с таким UID
            // Each consideration must name a task present in TaskList, because First throws
            // otherwise.
            foreach (Consideration cons in _info.Notification.Consideration)
            {
                Task t = _info.TaskList.Task.First(task => task.TaskID == cons.TaskID);

                long? isnResolution = null;
                // Without InitialTaskUID the row is added with no resolution link. With one, more
                // than one matching reference makes SingleOrDefault throw, and none adds a warning
                // and skips this consideration entirely.
                if (StringHasValue.HasValue(cons.InitialTaskUID))
                {
                    RESOLUTION_Ref resRef = AssociationHelper.ResolutionRef(cons.InitialTaskUID, _ownerOrganizationRef.DUE)                                      //Загрузка ссылки из резолюции на поручение 
                        .SingleOrDefault(r => all.Any(docRes => docRes.Ref.SameAs(r)));
                    if (Warn(resRef == null, "Отсутствует поручение, по которому получена информация о рассмотрении"))                                          //Проверка отсутсвия поручения в резолюции
                        continue;

                    isnResolution = resRef.ISN_RESOLUTION;
                }
                // The row is dated by the task author's signature date and its text is rendered
                // from the whole task.
                AppendIfNotCreated(SevEventIsn.FridConsAction, t.Author.SignDate,
                    FormatExpression.Format(
                    "{label$({'Автор: '})}{Author=>{$contact}}{label$( от )}{Author.SignDate:dd\\/MM\\/yyyy}{Category.Text: ({0})}" +
                    "{br(\r\n)}{Text}" +
                    "{label$({'План.дата:'})}{Control.Deadline:dd\\/MM\\/yyyy}" +
                    "{Control.State?UnderControl: (контрольное)?EndedControl: (снято с контроля)}\r\n" +
                    "{label$({'Исполнители:'})}{Executor=>{$contact}{Responsible?True:(отв.)};}{br(\r\n)}" +
                    "{label$({'Прим:'})}{Note}{br(\r\n)}" +
                    "{label$({'Ход исполнения:'})}{Control.Summary}{br(\r\n)}" +
                    "{label$({'Снят с контроля:'})}{$resume}" +
                    "{$resume={Control.FactDate:dd\\/MM\\/yyyy}{Control.Resume: ({0})}}", t, _Templates),
                    isnResolution);

            }
        }

        private void Report()
        {
            ResolutionTreeHelper rth = _docRcHelper.ResolutionTreeHelper;
            List<RESOLUTION_Entity> all = rth.GetItems(ResolutionKind.Check, ResolutionFilter.Unsigned, null).ToList();
            foreach (TaskReport repEv in _info.Notification.Report)
            {
                Task t = _info.TaskList.Task.First(task => task.TaskID == repEv.TaskID);


                // Matches the task UID against the card's resolutions. More than one match throws,
                // and none warns and skips the task.
                var resRefs = AssociationHelper.ResolutionRef(t.UID, _ownerOrganizationRef.DUE);
                RESOLUTION_Entity res = all.SingleOrDefault(r => resRefs.Any(ar => ar.SameAs(r.Ref)));

                if (Warn(res == null, "Отсутствует поручение, по которому пришел доклад"))
                {
                    continue;
                }

                // A matching resolution that belongs to a different document stops the whole
                // import through Err.
                if (res.ISN_REF_DOC != _docRcHelper.DocRc.ISN_DOC)
                {
                    Err("Поручение, по которому пришел доклад, относится к другому документу");
                }
                // Only executors that carry a date produce rows, one row each, all linked to the
                // same resolution.
                foreach (var exec in t.Executor.Where(r => r.Date.HasValue))
                {
                    AppendIfNotCreated(SevEventIsn.FridReport, exec.Date.Value,
                        FormatExpression.Format("{$contact}{Responsible?True: (отв.)}{$Date}{Status.Text: {0}}{Text: {0}};", exec, _Templates),
                        res.ISN_RESOLUTION);
                }

            }
        }

        /// <summary>
        /// Adds one signature record to the file for each EDS entry of the incoming file.
        /// </summary>
        private void RegisterFileEDS(DeloFile XSDFile, REF_FILE_Entity file, IFileHelper fileHelper)
        {
            foreach (var rfe in XSDFile.EDS)
            {
                // The resource must be listed; a missing entry leaves resInfo null and the next
                // line throws.
                ResourceInfo resInfo = _info.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == rfe.ResourceID);
                string edsPath = ResourcePath(resInfo.UniqueName);
                if (!File.Exists(edsPath))
                {
                    // Code 11 with mustThrow set reports a missing signature file through the
                    // collision handler.
                    Collision(11, "Файл не найден: " + edsPath, true);
                }

                // DUE_PERSON is filled only when the signer's organisation is known by UID and its
                // contact resolves; otherwise it stays null.
                string edsDepartmentDue = null;
                if (rfe.EDSContact != null && rfe.EDSContact.Contact != null && rfe.EDSContact.Contact.Organization != null)
                {
                    var org = AssociationHelper.Entity<ORGANIZ_CL_Entity>(rfe.EDSContact.Contact.Organization.UID);
                    if (org != null)
                    {
                        var contact = GetContact(org.Ref, rfe.EDSContact.Contact);
                        if (contact != null && contact.Entity != null)
                            edsDepartmentDue = contact.Contact2Department().DUE;
                    }
                }
                
                REF_FILE_EDS_Entity edsFile = fileHelper.Append_REF_FILE_EDS(file.Ref);
                RefFileHelper.SetContents(edsFile, edsPath);
                edsFile.ID_CERTIFICATE = null;
                // ValidateLength is applied with a 2000-character limit to the certificate owner
                // text.
                edsFile.CERTIFICATE_OWNER = ValidateLength(rfe.Certificate, 2000, "Владелец сертификата");
                edsFile.ISN_SIGN_KIND = (int?)rfe.KindID;
                edsFile.SIGN_TEXT = rfe.Type;
                edsFile.SIGNING_DATE = rfe.Date;
                edsFile.DUE_PERSON = edsDepartmentDue;
                edsFile.ISN_USER = Convert.ToInt64(WorkContext.Current.UserID);
            }
        }

        /// <summary>
        /// Returns report directory plus name, but first checks that the normalised path stays
        /// inside the directory. With directory C:\in, the name "..\x.txt" resolves to C:\x.txt,
        /// which lacks the prefix "C:\in\", so Err throws. The trailing separator stops C:\in2
        /// passing as C:\in. An empty directory means the current one, and the returned path is the
        /// unnormalised combination.
        /// </summary>
        private string ResourcePath(string uniqueName)
        {
            string combined = Path.Combine(_reportDirectory ?? string.Empty, uniqueName);
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(_reportDirectory) ? "." : _reportDirectory);
            string prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, uniqueName));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                Err("Недопустимое имя файла: {0}", uniqueName);
            }
            return combined;
        }

        /// <summary>
        /// Hides the base member and routes to the SEV handler; a handler of another type makes the
        /// cast throw.
        /// </summary>
        new protected int Collision(int code, string info, bool mustThrow)
        {
            return ((SevCollisionHandler)CollisionHandler).Collision(code, info, mustThrow);
        }
        private void Answer()
        {
            // Two arguments are formatted: the answer as 0 and its document as 1, which the "1."
            // paths read.
            foreach (Briraria.Delo.XSD.Answer ans in _info.Notification.Answer)
            {
                Briraria.Delo.XSD.Document d = _info.DocumentList.Document.First(doc => doc.DocumentID == ans.DocumentID);

                AppendIfNotCreated(SevEventIsn.FridAnswer, ans.Date,
                    FormatExpression.Format(
                        "{label(№ )}{1.RegistrationInfo.Number}{label( от )}{1.RegistrationInfo.Date:dd\\/MM\\/yyyy}{label( отправлен )}{$Date}{Type.Name: ({0})}",
                        ans, d, _Templates), null);
            }
        }

        /// <summary>
        /// Addressee marks run only with MarkAddresse set. Registration runs before failure, so
        /// addressees just marked registered are not turned into failures. Executor marks need
        /// MarkExecutor and at least one report.
        /// </summary>
        internal void MarkDocRc()
        {
            AppTrace.Info("Отметка в РК");
            Registration regInf = _info.Notification.Registration;
            if (_config.Registration.MarkAddresse)
            {
                if (regInf != null)
                {

                    MarkREF_SEND(regInf);
                }
                if (_info.Notification.Failure != null)
                {
                    MarkFailureREF_SEND();
                }
            }
            if (_config.Task.MarkExecutor && _info.Notification.Report.Count > 0)
                MarkREPLY();
        }

        private IEnumerable<REF_SEND_Entity> REF_SENDbyRETURN_ID()
        {
            // Keeps only card REF_SEND entries whose ISN is mapped to the ReturnID; mapped ISNs
            // with no card entry drop out of the join.
            return AssociationHelper.Isns(_info.Header.ReturnID, "REF_SEND.RETURN_ID").Join(_docRcHelper.DocRc.REF_SEND_List, isn => isn, refSend => refSend.ISN_REF_SEND, (isn, refSend) => refSend);
        }

        internal void MarkREF_SEND(Registration regInf)
        {
            // The registered document must be in DocumentList, because its number and date are
            // copied.
            Document doc = _info.DocumentList.Document.FirstOrDefault(d => d.DocumentID == regInf.DocumentID);
            foreach(var send in REF_SENDbyRETURN_ID())
            {
                // Entries already at ANSWER 2 keep their earlier registration data.
                if (send.ANSWER != 2)
                {
                    send.REG_N = doc.RegistrationInfo.Number;
                    send.REG_DATE = doc.RegistrationInfo.Date;
                    send.ANSWER = 2;
                    send.ANSWER_DATE = _info.Header.Time;
                }
            }
        }

        internal void MarkFailureREF_SEND()
        {
            foreach (var send in REF_SENDbyRETURN_ID())
            {
                // A failure never overwrites an entry already at ANSWER 2; any other value becomes
                // 3 with the header time.
                if (send.ANSWER != 2)
                {
                    send.ANSWER = 3;
                    send.ANSWER_DATE = _info.Header.Time;
                }
            }
        }

        /// <summary>
        /// Copies each dated executor's reply onto the matching REPLY rows of the task's resolution
        /// and optionally attaches the executor's files. It returns true whenever it finishes;
        /// problems throw or add warnings.
        /// </summary>
        internal bool MarkREPLY()
        {
            AppTrace.Info("Заполнение отметки в отчетах");
            ResolutionTreeHelper rth = _docRcHelper.ResolutionTreeHelper;
            List<RESOLUTION_Entity> all = rth.GetItems(ResolutionKind.Check, ResolutionFilter.Unsigned, null).ToList();
            foreach (TaskReport repEv in _info.Notification.Report)
            {
                Task t = _info.TaskList.Task.First(task => task.TaskID == repEv.TaskID);

                // The resolution is loaded for edit by task UID; if it is missing, a warning is
                // added and the report is skipped.
                RESOLUTION_Entity res = AssociationHelper.Entity<RESOLUTION_Entity>(t.UID, _ownerOrganizationRef.DUE, LoadOptions.ForEdit);
                if (!Warn(res == null, "Отсутствует поручение, по которому пришел доклад"))
                {
                    if (res.ISN_REF_DOC != _docRcHelper.DocRc.ISN_DOC)
                    {
                        Err("Поручение, по которому пришел доклад, относится к другому документу");
                    }
                    RESOLUTION_Helper resHelper = _docRcHelper.CreateResolutionHelper(res);
                    foreach (var exec in t.Executor.Where(r => r.Date.HasValue))
                    {                                                                                                       //Для всех исполнителей из предложения где есть дата
                        // Throws if the executor's organisation or contact does not resolve, since
                        // both are used without a check.
                        ORGANIZ_CL_Entity executorOrganiz = AssociationHelper.Entity<ORGANIZ_CL_Entity>(exec.Contact.Organization.UID);   //загрузка организации исполнителя по ID
                        CONTACT_Ref executorContact = GetContact(executorOrganiz.Ref, exec.Contact);                                                  //загрузка Контакта исполнителя
                        bool someRep = false;
                        // The executor is matched by contact ISN, so several REPLY rows for one
                        // contact are all updated.
                        foreach (REPLY_Entity rep in res.REPLY_List.Where(rp => rp.PERSON_Ref.Entity.ISN_CONTACT == executorContact.ISN_CONTACT))    //из всех исполнителей в поручении ищем нашего
                        {
                            rep.REPLY_DATE = exec.Date;
                            rep.REPLY_TEXT = exec.Text;
                            if (exec.Status != null)                //если статус не пустой
                            {
                                // A status found in the classifier sets the status field; an
                                // unknown one is kept as the first line of the text.
                                STATUS_REPLY_CL_Entity st = GetClassif<STATUS_REPLY_CL_Entity>(exec.Status.UID, exec.Status.Text);
                                if (st != null)                     //если статус найден в классификаторе=>загружаем его и заменяем поле в текущей резолюции
                                    rep.ISN_STATUS_REPLY = st.ISN_LCLASSIF;
                                else                                //иначе добавляем в начало строки, каком статусе идет речь
                                    rep.REPLY_TEXT = exec.Status.Text + Environment.NewLine + rep.REPLY_TEXT;
                            }
                            string repTxt = rep.REPLY_TEXT ?? string.Empty;
                            // Caps the text at 2000 characters: a 2500-character text becomes 1997
                            // characters plus "...".
                            if (repTxt.Length > 2000)
                            {
                                rep.REPLY_TEXT = repTxt.Substring(0, 1997) + "...";
                            }

                            if (_config.Task.ExecutorFile.Use)
                            {
                                // Seeded with the resolution's existing files so that AppendItem
                                // can judge each new file against them. Refused files are skipped
                                // without a warning.
                                var dgf = new DGFileConstraintHelper()
                                {
                                    Category = "REPLY",
                                    DueDocGroup = _docRcHelper.DocRc.DUE_DOCGROUP,
                                    SourceList = resHelper.Res.REF_FILE_List
                                        .Select(rf => new FileItem() { Isn = rf.ISN_REF_FILE, isNew = false, Name = rf.DESCRIPTION, Size = rf.FILESIZE}).ToList()
                                };

                                foreach (var XSDFile in exec.File)
                                {
                                    ResourceInfo resInfo = _info.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == XSDFile.ResourceID);
                                    string filePath = ResourcePath(resInfo.UniqueName);
                                    // Stored files already mapped to this file UID. One in this
                                    // reply's category is refreshed in place instead of being
                                    // added again.
                                    var isnDublicates = AssociationHelper.Isns(XSDFile.UID, "REF_FILE");
                                    REF_FILE_Entity rfe = resHelper.Res.REF_FILE_List.FirstOrDefault(f => f.CATEGORY == rep.ISN_REPLY.ToString() && isnDublicates.Any(isn => isn == f.ISN_REF_FILE));
                                    if (rfe != null)
                                    {
                                        RefFileHelper.SetContents(rfe, filePath);
                                    }
                                    else
                                    {
                                        FileInfo fi = new FileInfo(filePath);
                                        // The hash of the UID serves as a temporary identity for
                                        // the new item in the constraint list.
                                        FileItem fileItem = new FileItem() { Isn = XSDFile.UID.GetHashCode(), Name = fi.Name, isNew = true, Size = RefFileHelper.CalculateRefFileSize(fi.Length) };
                                        if (dgf.AppendItem(fileItem))
                                        {
                                            var file = resHelper.Append_REF_FILE(filePath, rep.ISN_REPLY.ToString());
                                            RefFileHelper.SetContents(file, filePath);
                                            file.DESCRIPTION = ValidateLength(XSDFile.Description, 255, "Описание файла");
                                            file.SEND_ENABLED = 1;
                                            // Maps the new file to the incoming UID, so a later
                                            // message with the same UID finds it at the lookup
                                            // above.
                                            AssociationHelper.AssignUID(file.Ref.GetEntityName(), file.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);
                                            RegisterFileEDS(XSDFile, file, resHelper);
                                            // Restriction runs before access, so a confidential
                                            // security level can still raise the mode that the
                                            // restriction set.
                                            RegisterFileRestriction(XSDFile.Restriction, file);
                                            RegisterFileAccess(XSDFile.Access, file);
                                        }
                                    }
                                }
                            }
                            // Queues the resolution only when it or one of its replies has
                            // changed. This runs inside the reply loop, so it can be queued more
                            // than once.
                            if (res._State != EntityStateEnum.Default || res.REPLY_List.Any(repl => repl._State != EntityStateEnum.Default))
                                _docRcHelper.Changes.Put(res);
                            someRep = true;
                        }
                        // Warns when no REPLY row belongs to the executor who sent the report.
                        Warn(!someRep, string.Format("В поручении (идентификатор={0}) отсутствует исполнитель приславший доклад", res.ISN_RESOLUTION));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With no access part, it only logs and returns. An unknown security level falls back to
        /// the card's level and resets ACCESS_MODE to 0. A confidential level raises any mode below
        /// 4 to 4, while a null mode compares false and stays null.
        /// </summary>
        private void RegisterFileAccess(Access access, REF_FILE_Entity file, bool validateAccess = false)
        {
            if (access == null)
            {
                AppTrace.Info($"Access отсутствует");
                return;
            }

            SECURITY_CL_Entity sec = GetClassif<SECURITY_CL_Entity>(access.UID, access.Name);
            if (sec == null)
            {
                AppTrace.Warn("Гриф доступа не найден: {0}", access.Name);
                sec = _docRcHelper.DocRc.SECURITY_CL_Ref.Entity;
                file.ACCESS_MODE = 0;
            }
            file.SECURLEVEL = sec.ISN_LCLASSIF;
            if (sec.CONFIDENTIONAL == 1)
            {
                int? accessMode = file.ACCESS_MODE;
                if (accessMode < 4)
                {
                    file.ACCESS_MODE = 4;
                }
            }
        }

        private void RegisterFileRestriction(Restriction restriction, REF_FILE_Entity file)
        {
            if (restriction == null)
                return;
            int data = restriction.Data;
            // Maps the restriction code to a mode: 5 gives 4, 2 or 3 gives 2, and 1, 0 or negative
            // gives 1.
            file.ACCESS_MODE = data > 3 ? 4 : data > 1 ? 2 : 1;
        }


        /// <summary>
        /// Returns its condition so that callers can write if (Warn(...)) continue.
        /// </summary>
        private bool Warn(bool condition, string message)
        {
            if (condition)
            {
                if (Warning != null)
                    Warning += Environment.NewLine;
                Warning += message;
            }
            return condition;
        }

        /// <summary>
        /// Always throws SevLogicException with code -2, so code after a call to Err never runs.
        /// </summary>
        private void Err(string message, params object[] args)
        {
            throw new SevLogicException(AppTrace.Err(message, args).Message, -2);
        }

        /// <summary>
        /// Writes everything queued by the methods above in a single save.
        /// </summary>
        internal void SaveChanges()
        {
            _docRcHelper.Changes.Save();
        }
    }
}
