/*
 * Applies an incoming report about a project to that project's card: it checks the sender and the
 * project state, records report events as SEV_REPORT rows, and updates visa and sign rows, the
 * project note, files and signatures. All edits are staged in the change set of the shared
 * PRJ_RC_Helper and are written only by SaveChanges. The _sender found by FindSender is read by
 * Append, GetOldWriterText and GetFileDescription, so FindSender must succeed before any of them
 * runs. LoadSEV_REPORT picks, by message type, which report rows to replace or append, and it can
 * reject a stale message. PreviosReports, filled by ReplaceReport, links AppendIfNotCreated with
 * ClearPreviosReport.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Extensions;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.Utils;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo96.Api.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Обработка входящего Доклада о регистрации по фигуранту  (вариант с отслеживанием изменения статуса Проекта)
    /// </summary>
    internal class ProjectReportFillHelper : BaseImportHelper
    {
        /// <summary>
        /// Parsed message: header (sender, time, ReturnID, resources), notification and document
        /// list.
        /// </summary>
        private ReportInfo _info;
        /// <summary>
        /// Holds the project card being edited and the change set that every method here adds to.
        /// </summary>
        private PRJ_RC_Helper _prjRcHelper;
        private ReceiveProjectReportConfig _config;
        /// <summary>
        /// Sender organization resolved from the header UID; stays null until FindSender succeeds.
        /// </summary>
        private ORGANIZ_CL_Entity _sender;
        /// <summary>
        /// Folder holding the message's resource files; ResourcePath resolves names against it and
        /// keeps them inside it.
        /// </summary>
        private string _messageDirectory;
        /// <summary>
        /// Named templates for FormatExpression.Format, shared by every instance; the "$..."
        /// entries are referenced by name from other templates and format strings.
        /// </summary>
        static private DataScope _Templates;
        /// <summary>
        /// Key prefix for the custom-storage entry that keeps the executor text last written to the
        /// note, one entry per project and sender node.
        /// </summary>
        const string OLD_PRJ_WRITER_ID = "SevOldPrjWriterText$";

        /// <summary>
        /// Text of the non-fatal problems found while marking the card, joined by new lines; null
        /// when there are none.
        /// </summary>
        internal string Warning { get; private set; }
        /// <summary>
        /// Report rows already stored for this project and ReturnID. Only ReplaceReport fills it.
        /// AppendIfNotCreated removes the rows it matches, and ClearPreviosReport deletes those
        /// that are left.
        /// </summary>
        private List<SEV_REPORT_Entity> PreviosReports = new List<SEV_REPORT_Entity>();

        /// <summary>
        /// Keeps the helper, the message and the config. The base class receives the config contact
        /// and the owner department; its fields (_ownerOrganizationUID, _ownerOrganizationRef) are
        /// used below.
        /// </summary>
        internal ProjectReportFillHelper(PRJ_RC_Helper hlpr, ReportInfo reportInfo, ReceiveProjectReportConfig config, string messageDirectory, DEPARTMENT_Entity owner)
            : base(config.Contact, owner)
        {
            _prjRcHelper = hlpr;
            _info = reportInfo;
            _messageDirectory = messageDirectory;
            _config = config;
            // Starts with no warnings; Warn appends to this value.
            Warning = null;
            // Templates are shared by all instances and built by the first instance created; the
            // scope is published only once filled, so another thread never sees it half built.
            if (_Templates == null)
            {
                var templates = new DataScope();
                // Tells the formatter to HTML-encode substituted values.
                templates.PutValue("$encode", "html");
                templates.PutValue("$contact", "{Contact=>{OfficialPerson.FIO}{br( - )}{OfficialPerson.Post}{br( - )}{Department.Name}{br( - )}{Organization.ShortName}}");
                templates.PutValue("$citizen", "{PrivatePerson=>{FIO}{br( - )}{Address.Settlement}}");
                templates.PutValue("$label$template", "<label>{.}</label>");
                templates.PutValue("$Date", "{Date: (dd\\/MM\\/yyyy HH:mm)}");
                // Approval line: sender contact, main decision, sign date, then additional text
                // after a line break.
                templates.PutValue("$SignInformation", "{$contact} {MainInfo}{SignDate: (dd\\/MM\\/yyyy HH:mm)}{br(\r\n)}{AddInfo}");
                // Same as $SignInformation, with a suffix for approvals that match no visa or sign
                // row in the card.
                templates.PutValue("$SignInformationUnlinkedPerson", "{$contact} {MainInfo}{SignDate: (dd\\/MM\\/yyyy HH:mm)}{br(\r\n)}{AddInfo} (Фигурант отсутствует в РКПД)");
                _Templates = templates;
            }
        }

        /// <summary>
        /// Resolves the sender organization through the UID association; Err throws, so processing
        /// stops for a sender that is not registered.
        /// </summary>
        internal void FindSender()
        {
            _sender = AssociationHelper.Entity<ORGANIZ_CL_Entity>(_info.Header.Sender.Contact.Organization.UID);

            if (_sender == null)
            {
                Err(-1, "Доклад прислан незарегистрированной организацией");
            }
        }

        /// <summary>
        /// Validates the target project. Each failed check throws through Err, so only the first
        /// failure is reported. The checks are: a visa or sign row must await this ReturnID, the
        /// card version must be current (flag 1), and the stage must be below 7.
        /// </summary>
        internal void FindInitialDoc()
        {
            AppTrace.Verbose("Загрузка доклада в проект {0}", _prjRcHelper.PrjRc.ISN_PRJ);
            
            if (VISA_SIGNbyRETURN_ID().FirstOrDefault() == null)
            {
                Err(-1, "У проекта нет фигурантов ожидающих полученный доклад (RETURN_ID).");
            }

            if (_prjRcHelper.PrjRc.CURRENT_FLAG != 1)
            {
                Err(-1, "Версия проекта не является текущей.");
            }
            if (_prjRcHelper.PrjRc.PRJ_STAGE >= 7)
            {
                Err(-1, "Статус проекта \"На регистрации\" или выше.");
            }
        }

        /// <summary>
        /// Stored report rows for this project, ReturnID and event kind. The query runs lazily,
        /// when the result is enumerated.
        /// </summary>
        IEnumerable<SEV_REPORT_Entity> Previous(SevEventIsn ev)
        {
            var search = new Query<SEV_REPORT_Entity>();
            search.SetCriterion<long>(r => r.ISN_DOC, _prjRcHelper.PrjRc.ISN_PRJ);
            search.SetCriterion<string>(r => r.RETURN_ID, _info.Header.ReturnID);
            search.SetCriterion<long>(r => r.ISN_REPORT_EVENT, (int)ev);
            var reports = EntityHelper.Search(search);
            foreach (var item in reports)
                yield return item;
        }

        /// <summary>
        /// Adds a new report row to the change set. The date falls back to the header time. The
        /// text loses every " - &lt;sender short name&gt;" part: with sender OrgX, "Person - Post -
        /// OrgX" becomes "Person - Post". A null text becomes empty.
        /// </summary>
        private SEV_REPORT_Entity Append(SevEventIsn ev, DateTime? eventDate, string info)
        {
            var result = _prjRcHelper.Append_SEV_REPORT((ORGANIZ_CL_Ref)_sender.Ref);
            result.ISN_REPORT_EVENT = (long)ev;
            result.RETURN_ID = _info.Header.ReturnID;
            result.EVENT_DATE = eventDate ?? _info.Header.Time;
            result.INFO = (info ?? "").Replace(" - " + _info.Header.Sender.Contact.Organization.ShortName, "");
            return result;
        }

        /// <summary>
        /// Добавить доклад, если нет подобного в прошлом
        /// </summary>
        private SEV_REPORT_Entity AppendIfNotCreated(SevEventIsn ev, DateTime? eventDate, string info)
        {
            // The new row is staged first so that its date and text are normalised the same way as
            // the stored ones before they are compared.
            var newReport = Append(ev, eventDate, info);
            // A row counts as a duplicate when its event kind, date and text are all equal. This
            // can match only when ReplaceReport has filled PreviosReports; otherwise the list is
            // empty and the new row is always kept.
            var dupl = PreviosReports.FirstOrDefault(report =>
                report.ISN_REPORT_EVENT == newReport.ISN_REPORT_EVENT &&
                report.EVENT_DATE == newReport.EVENT_DATE &&
                report.INFO == newReport.INFO);
            if (dupl != null)
            {
                // Если доклад уже есть, удалить новый доклад из Изменений !(stage не меняется), в отчете остаётся доклад из прошлых сообщений
                _prjRcHelper.Changes.Remove(newReport);
                // Taking the match out of PreviosReports keeps ClearPreviosReport from deleting a
                // report that this message repeats.
                this.PreviosReports.Remove(dupl);
                return dupl;
            }
            else
            {
                return newReport;
            }
        }

        /// <summary>
        /// Edits the first stored row of this event kind, reloaded for editing, or else a new row.
        /// It then overwrites the date and text. eventDate must have a value, because .Value is
        /// read.
        /// </summary>
        private SEV_REPORT_Entity ReplaceFirst(SevEventIsn ev, DateTime? eventDate, string info)
        {
            var result = Previous(ev).FirstOrDefault()?.Reload(LoadOptions.ForEdit) ?? Append(ev, null, null);
            result.EVENT_DATE = eventDate.Value;
            result.INFO = info;
            // Puts the row into the change set, whether it was reloaded or new.
            _prjRcHelper.Changes.Put(result);
            return result;
        }

        /// <summary>
        /// Records the report rows for one incoming message. It returns false, with nothing staged,
        /// when the message is older than what is stored, and true otherwise. Message types without
        /// a case still refresh the report-time row.
        /// </summary>
        internal bool LoadSEV_REPORT()
        {
            DateTime repTime = _info.Header.Time;
            // Drops fractions of a second, so 10:15:30.750 becomes 10:15:30 and comparisons with
            // stored event dates use whole seconds.
            repTime = new DateTime(repTime.Year, repTime.Month, repTime.Day, repTime.Hour, repTime.Minute, repTime.Second); //Aborted message fix

            SEV_REPORT_Entity prevReport;
            switch (_info.Header.MessageType)
            {
                // For delivery the earliest report wins: a stored delivery dated before this one
                // cancels the message. The other cases keep the newest report and cancel when the
                // stored one is later.
                case DocumentMessageType.Reception:
                    prevReport = Previous(SevEventIsn.Delivery).FirstOrDefault();
                    if (prevReport != null && prevReport.EVENT_DATE < repTime)
                    {
                        AppTrace.Info("Доклад о доставке не заменён, потому что зарегистрирован более ранний");
                        return false; // отмена обработки доклада
                    }
                    ReplaceReception();
                    break;
                case DocumentMessageType.Failure:
                    prevReport = Previous(SevEventIsn.Failure).FirstOrDefault();
                    if (prevReport != null && prevReport.EVENT_DATE > repTime)
                    {
                        AppTrace.Info("Доклад об отказе в регистрации не заменён, потому что сообщение устарело");
                        return false; // отмена обработки доклада
                    }
                    ReplaceFailure();
                    break;
                case DocumentMessageType.Report:
                    prevReport = Previous(SevEventIsn.ReportTime).FirstOrDefault();
                    if (prevReport != null && prevReport.EVENT_DATE > repTime)
                    {
                        AppTrace.Info("Доклады о работе с документом не заменены, потому что сообщение устарело");
                        return false; // отмена обработки доклада
                    }
                    ReplaceReport();
                    break;
                case DocumentMessageType.Editing:
                    // Both editing and report messages refresh the registration row, but only an
                    // editing message adds a new editing row, so every edit stays in the history.
                    prevReport = Previous(SevEventIsn.Editing).FirstOrDefault();  // проверка для последнего редактирования
                    if (prevReport != null && prevReport.EVENT_DATE > repTime)
                    {
                        AppTrace.Info("Доклад о редактировании документа не добавлен, потому что сообщение устарело");
                        return false; // отмена обработки доклада
                    }
                    ReplaceRegistration();
                    AppendEditing();
                    break;
                default: break;
            }
            // Runs for every message that was not cancelled, including types with no case above.
            ReplaceReportTime(repTime);
            return true;
        }

        private void ReplaceReception()
        {
            // Date and text are both the reception time from the notification; Reception must have
            // a value.
            ReplaceFirst(SevEventIsn.Delivery, _info.Notification.Reception.Value, _info.Notification.Reception.Value.ToString("dd\\/MM\\/yyyy HH:mm"));
        }

        private void ReplaceFailure()
        {
            Failure failure = _info.Notification.Failure;

            // Text is the header time followed by the failure text; the event date is the header
            // time.
            ReplaceFirst(SevEventIsn.Failure, _info.Header.Time, string.Format("{0} {1}", _info.Header.Time.ToString("dd\\/MM\\/yyyy HH:mm"), failure.Text));
        }

        private void ReplaceReport()
        {
            // Stored rows are loaded first, so that Direction and the approval reports in
            // MarkPrjRc can reuse matching rows through AppendIfNotCreated.
            AppTrace.Info("Замена предыдущих SevReports");
            PreviosReports = LoadSevReports();
            ReplaceRegistration();
            ReplaceProjectRegistration();
            Direction();
            SignInformation();
        }

        /// <summary>
        /// All stored report rows for this project and ReturnID, of every event kind.
        /// </summary>
        private List<SEV_REPORT_Entity> LoadSevReports()
        {
            var reportsQuery = new Query<SEV_REPORT_Entity>();
            reportsQuery.SetCriterion<long>(r => r.ISN_DOC, _prjRcHelper.PrjRc.ISN_PRJ);
            reportsQuery.SetCriterion<string>(r => r.RETURN_ID, _info.Header.ReturnID);
            return EntityHelper.Search(reportsQuery);
        }

        /// <summary>
        /// Marks for deletion each row still in PreviosReports whose event code is above
        /// Registration, except ProjectRegistration. This depends on the numeric order of
        /// SevEventIsn. Rows that AppendIfNotCreated matched were already taken out of the list, so
        /// they survive.
        /// </summary>
        public void ClearPreviosReport()
        {
            AppTrace.Info("Удаление предыдущих SevReports");
            foreach (var report in PreviosReports.Where(r => r.ISN_REPORT_EVENT > (long)SevEventIsn.Registration &&
                r.ISN_REPORT_EVENT != (long)SevEventIsn.ProjectRegistration))
            {
                // Each row is reloaded for editing before its state is set, and the reloaded copy
                // is the one put into the change set.
                var toDel = EntityHelper.Reload(report, LoadOptions.ForEdit);
                toDel._State = EntityStateEnum.Deleted;
                _prjRcHelper.Changes.Put(toDel);
            }
        }

        /// <summary>
        /// Does nothing when the notification has no registration part. The registered document is
        /// looked up by DocumentID, and its number, date, version and first writer form the text.
        /// </summary>
        private void ReplaceRegistration()
        {
            Registration regInf = _info.Notification.Registration;
            if (regInf == null)
                return;
            Document regDoc = _info.DocumentList.Document.FirstOrDefault(d => d.DocumentID == regInf.DocumentID);
            ReplaceFirst(SevEventIsn.Registration, regInf.SystemDate.Value,
                FormatExpression.Format("{0:dd\\/MM\\/yyyy HH:mm} {label$( за № )}{1}{label$( от )}{2:dd\\/MM\\/yyyy} ({label$(№ версии )}{3}).{label$({' Исполнитель:'})}{4}",
                    regInf.SystemDate, regDoc.RegistrationInfo.Number, regDoc.RegistrationInfo.Date, regDoc.Version, FormatProjectWriters("", regDoc.Writer, ProjectExecutorUse.First), _Templates));
        }

        /// <summary>
        /// Does nothing without a project-registration part; otherwise it records the registration
        /// number and date, stamped with the header time.
        /// </summary>
        private void ReplaceProjectRegistration()
        {
            if (_info.Notification.ProjectRegistrationNotification == null)
                return;
            Document regDoc = _info.DocumentList.Document.FirstOrDefault(d => d.DocumentID == _info.Notification.ProjectRegistrationNotification.DocumentID);
            ReplaceFirst(SevEventIsn.ProjectRegistration, _info.Header.Time,
                FormatExpression.Format("{0:dd\\/MM\\/yyyy HH:mm} {label$( за № )}{1}{label$( от )}{2:dd\\/MM\\/yyyy}",
                    _info.Header.Time, regDoc.RegistrationInfo.Number, regDoc.RegistrationInfo.Date, _Templates));
        }

        /// <summary>
        /// The report-time row keeps the later of the stored date and this message's time, so an
        /// older message never moves it back. Its text is the local processing time.
        /// </summary>
        private void ReplaceReportTime(DateTime repTime)
        {
            SEV_REPORT_Entity lastReport = Previous(SevEventIsn.ReportTime).FirstOrDefault();
            if (lastReport != null && lastReport.EVENT_DATE > repTime)
                repTime = lastReport.EVENT_DATE;
            SEV_REPORT_Entity report = ReplaceFirst(SevEventIsn.ReportTime, repTime, DateTime.Now.ToString("dd\\/MM\\/yyyy HH:mm"));
            // A reloaded row can still be Unchanged after the new values are assigned; it is set
            // to Modified and put again so that it is treated as a change.
            if (report._State == EntityStateEnum.Unchanged)
            {
                report._State = EntityStateEnum.Modified;
                _prjRcHelper.Changes.Put(report);
            }
        }

        /// <summary>
        /// Adds one row per direction (sent for visa or signing), reusing a stored identical row
        /// when there is one.
        /// </summary>
        private void Direction()
        {
            foreach (var direction in _info.Notification.Direction)
            {
                AppendIfNotCreated(SevEventIsn.Direction, direction.Date,
                    FormatExpression.Format("{VisaSign?Visa: визирование?Sign: подписание} {$contact}{$Date}", direction, _Templates));
            }
        }

        private void SignInformation()
        {
        }

        /// <summary>
        /// Visa and sign rows of the card whose ISN is associated with the header ReturnID, found
        /// by joining the associated ISNs with the card's list.
        /// </summary>
        IEnumerable<PRJ_VISA_SIGN_Entity> VISA_SIGNbyRETURN_ID()
        {
            var visasignIsns = AssociationHelper.Isns(_info.Header.ReturnID, "PRJ_VISA_SIGN.RETURN_ID");
            return from isn in visasignIsns
                   join vs in _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List on isn equals vs.ISN_PRJ_VISA_SIGN
                   select vs;
        }

        /// <summary>
        /// Always adds a new row instead of replacing one. Editing must be present in the
        /// notification.
        /// </summary>
        private void AppendEditing()
        {
            Editing editing = _info.Notification.Editing;
            Append(SevEventIsn.Editing, _info.Header.Time, string.Format("{0} {1}", _info.Header.Time.ToString("dd\\/MM\\/yyyy HH:mm"), editing.Text));
        }

        /// <summary>
        /// Writes the report into the card: executor text in the note, visa and sign results,
        /// withdrawn visas, registration info, files, then extensions. It returns early when no
        /// document matches the initial document version; SingleOrDefault throws if several match.
        /// </summary>
        internal void MarkPrjRc()
        {
            AppTrace.Info("Отметка в РКПД");
            var doc = _info.DocumentList.Document.SingleOrDefault(d => d.VersionUID == _info.Notification.InitialDoc.VersionUID);
            if (doc == null)
            {
                return;
            }

            string senderUID = _info.Header.Sender.Contact.Organization.UID;

            #region Запись отправителя

            // Executor text lists only the writers from the sender's organization, labelled with
            // that organization's short name. It is written only when it differs from the text
            // saved last time.
            if (_config.Executor.Use != ProjectExecutorUse.None)
            {
                var writersSender = doc.Writer.Where(w => w.Contact.Organization.UID == senderUID);
                string writer = null;
                if (writersSender.Any())
                {
                    var firstWriter = writersSender.First();
                    var orgShort = firstWriter.Contact.Organization.ShortName;
                    writer = FormatProjectWriters("Исп.(" + orgShort + "):", writersSender, _config.Executor.Use);
                }

                // Text written by the previous run for this project and sender, or null.
                string oldwr = GetOldWriterText();
                if (writer != oldwr) // Если есть изменения
                {
                    // Уборка старого текста
                    string newnote = _prjRcHelper.PrjRc.NOTE;
                    if (!string.IsNullOrEmpty(newnote) && !string.IsNullOrEmpty(oldwr))
                    {
                        // с переносами меньше длина на 2 символа
                        newnote = newnote.Replace(oldwr + Environment.NewLine, "").Replace(Environment.NewLine + oldwr, "").Replace(oldwr, "");
                    }

                    if (!string.IsNullOrEmpty(writer))
                    {
                        // Not added again if the note already contains it. A line break is placed
                        // first when the note is not empty.
                        if (!(newnote ?? "").Contains(writer))
                        {
                            var add = writer;
                            if (!string.IsNullOrEmpty(newnote))
                            {
                                add = Environment.NewLine + writer;
                            }
                            // NOTE is limited to 2000 characters. Example: a 1990-character note
                            // and a 20-character addition give 2010, so only the first 7
                            // characters of the addition are appended, followed by "...", for
                            // exactly 2000. A note already longer than 1997 characters gets
                            // nothing.
                            if ((newnote ?? "").Length + add.Length <= 2000)
                            {
                                newnote += add;
                            }
                            else
                            {
                                // Слишком длинное примечание - добавить только то, что влезает (возможно потеря информации об исполнителе в примечании)
                                if (newnote.Length <= 1997)
                                {
                                    newnote = newnote + add.Substring(0, 1997 - newnote.Length) + "...";
                                }
                            }
                        }
                    }
                    // The new writer text is saved even when the note length cut it short. A null
                    // text clears the stored entry, so old text removed here is not looked for
                    // again.
                    _prjRcHelper.PrjRc.NOTE = newnote;
                    SaveWriterText(writer);
                }
            }

            #endregion Запись отправителя

            if (_config.VisaSign.Use)
            {
                AppTrace.Info("Заполнение информации о визировании/подписании + прием их файлов");
                // Only approvals from other organizations that carry a sign date are applied.
                // visa_stage is a per-stage flag string indexed by PRJ_STAGE - 1, and '1' marks a
                // stage whose answered rows are protected.
                foreach (var app in doc.Approval.Where(app => app.Contact.Organization.UID != _ownerOrganizationUID && app.SignDate != null))
                {
                    string visa_stage = app.Kind == ApprovalKind.Visa ? SysContext.Current.SYS_PARMS.SystemParms.PrjStageVisaProtected : SysContext.Current.SYS_PARMS.SystemParms.PrjStageSignProtected;

                    // Matching row: same kind, and associated with both this approval's UID and
                    // the header ReturnID. The first match is used.
                    var visasign = (from pvs in _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List
                                    where pvs.KIND == (int)app.Kind
                                    join uidIsn in AssociationHelper.Isns(app.UID, "PRJ_VISA_SIGN") on pvs.ISN_PRJ_VISA_SIGN equals uidIsn
                                    join returnIsn in AssociationHelper.Isns(_info.Header.ReturnID, "PRJ_VISA_SIGN.RETURN_ID") on pvs.ISN_PRJ_VISA_SIGN equals returnIsn
                                    select pvs).FirstOrDefault();

                    var eventType = app.Kind == ApprovalKind.Visa ? SevEventIsn.VisaSign : SevEventIsn.SingDocument;
                    if (visasign != null)
                    {
                        // The report row is recorded before the protection check, so a protected
                        // row still gets its event in the history.
                        AppendIfNotCreated(eventType, app.SignDate, FormatExpression.Format("{$SignInformation}", app, _Templates));

                        if ((visa_stage[_prjRcHelper.PrjRc.PRJ_STAGE - 1] == '1') && (visasign.REP_DATE != null))
                        {   // Если визируют, то визу больше не меняем
                            continue;
                        }

                        if (app.Kind == ApprovalKind.Visa) // Визирование
                        {
                            // The visa type is looked up by the approval's main text. An unknown
                            // type adds a warning and leaves the row unchanged.
                            var visatype = GetClassif<VISA_TYPE_CL_Entity>(null, app.MainInfo);
                            if (Warn(visatype == null, "Отсутствует тип визы из отчета."))
                            {
                                continue;
                            }
                            visasign.ISN_VISA_TYPE = visatype.ISN_LCLASSIF;
                        }
                        else // Подписание
                        {
                            int? sign_type = null;
                            // Only these two texts are accepted: "Утверждаю" gives 1, "Не
                            // утверждаю" gives 2. Any other text adds a warning and the row is
                            // skipped.
                            if (app.MainInfo == "Утверждаю") sign_type = 1;
                            if (app.MainInfo == "Не утверждаю") sign_type = 2;

                            if (Warn(sign_type == null, "Отсутствует тип подписи из отчета."))
                            {
                                continue;
                            }
                            visasign.SIGN_TYPE = (int)sign_type;
                        }
                        visasign.REP_DATE = app.SignDate;
                        visasign.REP_TEXT = app.AddInfo;

                        if (_config.VisaSignPersonUpdate.Use)
                        {
                            UpdateVisaSignPerson(visasign, app);
                        }

                        // Approval files are stored under the row's DUE_PERSON category, after any
                        // person change made just above.
                        RegisterFiles(app.File, visasign.DUE_PERSON);
                    }
                    else
                    {
                        // With no matching row, the event is still recorded, with the
                        // unlinked-person template and without the duplicate check.
                        Append(eventType, app.SignDate,
                           FormatExpression.Format("{$SignInformationUnlinkedPerson}", app, _Templates));
                    }
                }

                // Visa rows awaiting this RETURN_ID that the sender no longer reports as signed
                // get their reply data and files cleared. This applies unless the current stage
                // protects visas. Only a main document carries the approvals: a notice exports the
                // project as not main, so it withdraws nothing.
                var returnIsns = AssociationHelper.Isns(_info.Header.ReturnID, "PRJ_VISA_SIGN.RETURN_ID");
                // ISNs of visa rows that the sender reports as signed in this message.
                var signedvisaIsns = doc.Approval.Where(app => (app.Contact.Organization.UID == senderUID) && (app.Kind == ApprovalKind.Visa))
                    .SelectMany(app => AssociationHelper.Isns(app.UID, "PRJ_VISA_SIGN"));

                // Evaluated lazily, at each Contains call below. It is empty when the document is
                // not main, and in that case no visa is withdrawn.
                var unsignedvisaIsns = returnIsns.Where(isn => doc.MainDocument && !signedvisaIsns.Contains(isn));

                // Only visa rows that already hold an answer and are no longer reported as signed
                // are withdrawn.
                var visaprev = _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Where(visa =>
                {
                    if (visa.KIND == (int)ApprovalKind.Visa)  // визы
                    {
                        if (visa.REP_DATE != null)
                        {
                            if (unsignedvisaIsns.Contains(visa.ISN_PRJ_VISA_SIGN))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                });

                foreach (var visa in visaprev)
                {
                    var visa_stage = SysContext.Current.SYS_PARMS.SystemParms.PrjStageVisaProtected;
                    // The protection flag is checked per row against the current stage; in a
                    // protected stage the answer and files are kept.
                    if (visa_stage[_prjRcHelper.PrjRc.PRJ_STAGE - 1] != '1')
                    {
                        visa.REP_DATE = null;
                        visa.ISN_VISA_TYPE = null;
                        visa.REP_TEXT = null;

                        // The visa's files are those whose category equals the person's DUE;
                        // CanDeleteFile decides per file whether it may be removed.
                        var visaFiles = _prjRcHelper.PrjRc.REF_FILE_List.Where(file => file.CATEGORY == visa.DUE_PERSON);
                        foreach (var file in visaFiles)
                        {
                            var fileRef = file.Ref as REF_FILE_Ref;
                            if (_prjRcHelper.CanDeleteFile(fileRef)) //may be unable to delete files because of files, specified in RULE
                                file._State = EntityStateEnum.Deleted;
                        }

                        // необходимо убрать визу (подпись может отсутствовать, если после визирования удалается фигурант)
                    }
                }
            }

            // Заполнение координат РКПД

            if (_info.Notification.ProjectRegistrationNotification != null)
            {
                // Appends "registered as No. ... dated ..." to the note, on a new line when the
                // note is not empty.
                AppTrace.Info("Заполнение информации о регистрации РК из РКПД в примечании");

                var registeredDoc = _info.DocumentList.Document.SingleOrDefault(d => d.DocumentID == _info.Notification.ProjectRegistrationNotification.DocumentID);
                if (registeredDoc == null)
                {
                    // A notification naming an unknown document ends the method here, so the file
                    // registration and extension calls below are skipped as well.
                    return;
                }
                var info = string.Format("Зарегистрирован документ за № {0} от {1:dd.MM.yyyy}",
                    registeredDoc.RegistrationInfo.Number, registeredDoc.RegistrationInfo.Date);

                _prjRcHelper.PrjRc.NOTE += string.IsNullOrEmpty(_prjRcHelper.PrjRc.NOTE) ? info : Environment.NewLine + info;
                // A note over 2000 characters is cut to 1997 characters plus "...", for exactly
                // 2000.
                if (_prjRcHelper.PrjRc.NOTE.Length > 2000)
                {
                    _prjRcHelper.PrjRc.NOTE = _prjRcHelper.PrjRc.NOTE.Substring(0, 1997) + "...";
                }
            }

            // Main document files are registered with no category, which RegisterFiles turns into
            // SEND_ENABLED 0.
            RegisterFiles(doc.File, null, new XSD.Rule.ReceiveProjectReportConfig());


            // Each registered expansion extension gets the message and the card, after all the
            // other changes are staged.
            var allExtensions = ExtensionManager.Instance.Get<IExpansionExtension>();

            foreach (var ext in allExtensions)
            {
                ext.FillProject(_info, _prjRcHelper.PrjRc);
            }
        }

        /// <summary>
        /// Moves a visa or sign row to the person who actually signed. It does this only when the
        /// row's person is the organization's special contact and the DUE does not start with "0.".
        /// Otherwise, or when the contacts already agree, the row is left alone.
        /// </summary>
        private void UpdateVisaSignPerson(PRJ_VISA_SIGN_Entity visasign, Approval approval)
        {
            if (visasign.DUE_PERSON.StartsWith("0.") ||
                visasign.PERSON_Ref.Entity.ORGANIZ_Ref.Entity.SpecContact.ISN_CONTACT != visasign.PERSON_Ref.Entity.ISN_CONTACT)
                return;

            var approvalOrgRef = AssociationHelper.Ref<ORGANIZ_CL_Entity>(approval.Contact.Organization.UID); 
            var expectedContact = GetContact((ORGANIZ_CL_Ref)approvalOrgRef, approval.Contact);

            if (visasign.PERSON_Ref.Entity.ISN_CONTACT == expectedContact.ISN_CONTACT)
                return;

            // Files are filed under the person's DUE as category, so changing DUE_PERSON also
            // means moving every file from the old category.
            var oldDue = visasign.DUE_PERSON;
            var newDue = ClassifHelper.Contact2Department(expectedContact).DUE;
            visasign.DUE_PERSON = newDue;
            var prevFilesToUpdate = _prjRcHelper.PrjRc.REF_FILE_List.Where(f => f.CATEGORY == oldDue);
            foreach (var prevFile in prevFilesToUpdate)
            {
                UpdateVisaSignFileCategory(prevFile, newDue);
            }
        }

        /// <summary>
        /// Moves a file to another category by creating a copy. The attributes and content are
        /// copied, each signature is copied to the new file, and the old file and old signatures
        /// are marked deleted. The UID and ETAG associations then move from the old ISN to the new
        /// one, so later messages find the new file.
        /// </summary>
        private void UpdateVisaSignFileCategory(REF_FILE_Entity file, string newCategory)
        {
            var newFile = _prjRcHelper.Append_REF_FILE(file.DESCRIPTION, newCategory);
            newFile.CATEGORY = newCategory;
            newFile.DESCRIPTION = file.DESCRIPTION;
            newFile.APPLY_EDS = file.APPLY_EDS;
            newFile.DONTDEL_FLAG = file.DONTDEL_FLAG;
            newFile.EDS_CNT = file.EDS_CNT;
            newFile.FILESIZE = file.FILESIZE;
            newFile.ISN_FILELINK = file.ISN_FILELINK;
            newFile.ISN_USER_DONTDEL = file.ISN_USER_DONTDEL;
            newFile.IS_HIDDEN = file.IS_HIDDEN;
            newFile.LOCK_FLAG = file.LOCK_FLAG;
            newFile.ORDERNUM = file.ORDERNUM;
            newFile.SCAN_NUM = file.SCAN_NUM;
            newFile.SECURLEVEL = file.SECURLEVEL;
            newFile.SEND_ENABLED = file.SEND_ENABLED;

            RefFileHelper.SetContents(newFile, file);

            file._State = EntityStateEnum.Deleted;

            foreach (var edsToUpdate in file.REF_FILE_EDS_List)
            {
                var newEds = _prjRcHelper.Append_REF_FILE_EDS((REF_FILE_Ref)newFile.Ref);

                newEds.CERTIFICATE_OWNER = edsToUpdate.CERTIFICATE_OWNER;
                newEds.DUE_PERSON = edsToUpdate.DUE_PERSON;
                newEds.ID_CERTIFICATE = edsToUpdate.ID_CERTIFICATE;
                newEds.ISN_SIGN_KIND = edsToUpdate.ISN_SIGN_KIND;
                newEds.ISN_USER = edsToUpdate.ISN_USER;
                newEds.SIGNING_DATE = edsToUpdate.SIGNING_DATE;
                newEds.SIGN_TEXT = edsToUpdate.SIGN_TEXT;
                RefFileHelper.SetContents(newEds, edsToUpdate);
                edsToUpdate._State = EntityStateEnum.Deleted;
            }

            // The associations are keyed by the old file's ISN; either may be missing, and each
            // one is moved only if it exists.
            var guidAssoc = new SEV_ASSOCIATION_Ref("ISN#" + file.ISN_REF_FILE.ToString(), file.Ref.GetEntityName()).Entity;
            var etagAssoc = new SEV_ASSOCIATION_Ref("ISN#" + file.ISN_REF_FILE.ToString(), "REF_FILE.ETAG").Entity;

            if (guidAssoc != null)
            {
                AssociationHelper.AssignUID(newFile.Ref.GetEntityName(), newFile.ISN_REF_FILE, guidAssoc.GLOBAL_ID, _ownerOrganizationRef.DUE);
                AssociationHelper.DeleteUID("ISN#" + file.ISN_REF_FILE.ToString(), file.Ref.GetEntityName());
            }

            if (etagAssoc != null)
            {
                AssociationHelper.AssignUID("REF_FILE.ETAG", newFile.ISN_REF_FILE, etagAssoc.GLOBAL_ID, _ownerOrganizationRef.DUE);
                AssociationHelper.DeleteUID("ISN#" + file.ISN_REF_FILE.ToString(), "REF_FILE.ETAG");
            }
        }

        private string GetOldWriterText()
        {
            // Returns the first stored text, or null when nothing was saved for this project and
            // sender.
            var oldWriters =
              CUSTOM_STORAGE_Helper.Load(OLD_PRJ_WRITER_ID + _prjRcHelper.PrjRc.ISN_PRJ + "#" + _sender.ISN_NODE);

            return oldWriters.FirstOrDefault();
        }

        /// <summary>
        /// Saving an empty list when there is no writer text clears the entry, so GetOldWriterText
        /// then returns null.
        /// </summary>
        private void SaveWriterText(string writer)
        {
            string prj_id = _prjRcHelper.PrjRc.ISN_PRJ.ToString();
            CUSTOM_STORAGE_Helper.Save(
                OLD_PRJ_WRITER_ID + prj_id + "#" + _sender.ISN_NODE,
                string.IsNullOrEmpty(writer) ? Enumerable.Empty<string>() : new[] { writer },
                Briraria.Delo96.Api.FolderContentType.DocFolders | Briraria.Delo96.Api.FolderContentType.AdditionFolders,
                "ISN#" + prj_id);
        }

        /// <summary>
        /// Adds or updates card files from the message. Nothing happens unless the config's file
        /// options are enabled. Each file must be a resource inside the message folder (Err throws
        /// when it is missing). Files that are too large or have a disallowed extension are skipped
        /// silently. A file already associated with the same UID in the same category is updated;
        /// otherwise it is added.
        /// </summary>
        private void RegisterFiles(List<DeloFile> fileList, string category, XSD.Rule.ReceiveProjectReportConfig config)
        {
            var filesOptions = config.VisaSign.File;
            if (!filesOptions.Use)
            {
                return;
            }

            AppTrace.Info("Регистрация файлов РКПД");
            var fileExtFilter = new FileExtFilter(filesOptions.Extensions);
            foreach (var XSDFile in fileList)
            {
                // Resolves the file's resource by its ID. A missing resource leaves null, and
                // reading UniqueName then throws.
                ResourceInfo resource = _info.Header.ResourceList.Resource
                    .SingleOrDefault(r => r.UID == XSDFile.ResourceID);
                string path = ResourcePath(resource.UniqueName);

                if (!File.Exists(path))
                {
                    Err(-1, "Файл не найден: " + path, true);
                }

                if (filesOptions.MaxLength > 0)
                {
                    // The size from CalculateRefFileSize divided by 1024 is compared with
                    // MaxLength: a value of 3072 gives 3 and is skipped when MaxLength is 2. A
                    // MaxLength of 0 or less disables the check.
                    int fileSize = RefFileHelper.CalculateRefFileSize(new FileInfo(path).Length);
                    if (fileSize / 1024m > filesOptions.MaxLength)
                    {
                        continue; //file is too big and skipped (no exceptions)
                    }
                }

                if (fileExtFilter.IsValidExt(path))
                {
                    REF_FILE_Entity newFile = GetFileByUID(XSDFile.UID, category);
                    if(newFile == null)
                    { 
                        //Add new document
                        newFile = _prjRcHelper.Append_REF_FILE(path, category);

                        RefFileHelper.SetContents(newFile, path);
                        newFile.DESCRIPTION = XSDFile.Description;
                        // Only files in a person category (from approvals) are marked sendable;
                        // main document files get 0.
                        newFile.SEND_ENABLED = string.IsNullOrEmpty(category) ? 0 : 1;
                        // The message UID and eTag are stored against the new ISN, so GetFileByUID
                        // and FileUpdateValid can find this file the next time.
                        AssociationHelper.AssignUID(newFile.Ref.GetEntityName(), newFile.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);
                        AssociationHelper.AssignUID("REF_FILE.ETAG", newFile.ISN_REF_FILE, XSDFile.eTag, _ownerOrganizationRef.DUE);

                        RegisterFileEDS(XSDFile, newFile, _prjRcHelper);

                        RegisterFileRestriction(XSDFile.Restriction, newFile);

                        RegisterFileAccess(XSDFile.Access, newFile);
                    }
                    else
                    {
                        // обновление файла
                        UpdateFile(newFile, XSDFile, path);
                    }
                }
            }
        }

        /// <summary>
        /// Combines the message folder with a resource name and rejects, through Err, any result
        /// whose full path is outside that folder; for example "..\x" resolves above it. An empty
        /// folder means the current directory.
        /// </summary>
        private string ResourcePath(string uniqueName)
        {
            string path = Path.Combine(_messageDirectory, uniqueName);
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(_messageDirectory) ? "." : _messageDirectory);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            if (!Path.GetFullPath(path).StartsWith(baseDir, StringComparison.Ordinal))
            {
                Err(-1, "Недопустимое имя файла: {0}", uniqueName);
            }
            return path;
        }

        /// <summary>
        /// Sets the file's security level from the access grade. An unknown grade falls back to the
        /// card's grade and resets the access mode to 0. A confidential grade raises the mode to at
        /// least 4; a null mode stays null, because null &lt; 4 is false.
        /// </summary>
        private void RegisterFileAccess(Access access, REF_FILE_Entity file, bool validateAccess = false)
        {
            if (access == null)
            {
                AppTrace.Info("Access отсутствует");
                return;
            }
            var securityCl = GetClassif<SECURITY_CL_Entity>(access.UID, access.Name);
            if (securityCl == null)
            {
                AppTrace.Warn("Гриф доступа не найден: {0}", access.Name);
                securityCl = _prjRcHelper.PrjRc.SECURITY_CL_Ref.Entity;
                file.ACCESS_MODE = 0;
            }
            file.SECURLEVEL = securityCl.ISN_LCLASSIF;
            if (securityCl.CONFIDENTIONAL == 1)
            {
                int? accessmode = file.ACCESS_MODE;
                if (accessmode < 4)
                {
                    file.ACCESS_MODE = 4;
                }
            }
        }

        /// <summary>
        /// Maps the restriction value to an access mode: 0 or 1 gives 1, 2 or 3 gives 2, and 4 or
        /// more gives 4. No restriction leaves the mode unchanged.
        /// </summary>
        private void RegisterFileRestriction(Restriction restriction, REF_FILE_Entity newFile)
        {
            if (restriction == null)
            {
                return;
            }
            int data = restriction.Data;
            newFile.ACCESS_MODE = data > 3 ? 4 : (data > 1 ? 2 : 1);
        }

        /// <summary>
        /// Uses the instance config; used for approval files.
        /// </summary>
        private void RegisterFiles(List<DeloFile> fileList, string category)
        {
            RegisterFiles(fileList, category, _config);
        }


        /// <summary>
        /// First card file in the category whose ISN is associated with the UID. A null category
        /// matches files that have no category.
        /// </summary>
        private REF_FILE_Entity GetFileByUID(string uid, string category)
        {
            return _prjRcHelper.PrjRc.REF_FILE_List
                .Where(rf => rf.CATEGORY == category)
                .Join(AssociationHelper.Isns(uid, "REF_FILE"), rf => rf.ISN_REF_FILE, isn => isn, (rf, isn) => rf)
                .FirstOrDefault();
        }

        /// <summary>
        /// Обновление документа из XSD
        /// </summary>
        /// <param name="file">Документ для обновления</param>
        /// <param name="XSDFile">XSD документа</param>
        /// <param name="filePath">Путь к файлу, содержащему новую версию документа</param>
        protected REF_FILE_Entity UpdateFile(REF_FILE_Entity file, DeloFile XSDFile, string filePath)
        {
            // Storage key for the last processed send time of this file; it is cleared below once
            // a new version replaces the file.
            string timestampKeyName = string.Format(ObjectSendTimePrefix, "REF_FILE", file.ISN_REF_FILE);
            DateTime oldTimestampWithID;

            //Если ETag тот же, что в ассоциации веделом то не пересчитывать время последней обработки
            if (!FileUpdateValid(XSDFile.eTag, file.ISN_REF_FILE, out oldTimestampWithID))
            {
                // Unchanged eTag, or a message older than the stored time: the file is kept and
                // only its signatures are registered again.
                RegisterFileEDS(XSDFile, file, _prjRcHelper);
                return file;
            }
            else
            {
                // The description gets the version stamp, any previous description and the sender
                // name (see GetFileDescription).
                XSDFile.Description = GetFileDescription(XSDFile.Description, file.DESCRIPTION, _info.Header.Time, oldTimestampWithID);

                // A new version is added next to the old file, which stays. It takes the old
                // file's category and the following ORDERNUM.
                var newFileVersion = _prjRcHelper.Append_REF_FILE(filePath, null);
                RefFileHelper.SetContents(newFileVersion, filePath);

                newFileVersion.DESCRIPTION = XSDFile.Description;
                newFileVersion.ORDERNUM = file.ORDERNUM + 1;                               //Номер тома
                newFileVersion.CATEGORY = file.CATEGORY;

                //Меняем тома документов, а также родителей этих томов
                var filesToReorder = _prjRcHelper.GetFiles(false)
                    .Where(f =>
                        (f.ISN_REF_FILE != newFileVersion.ISN_REF_FILE) &&
                        string.IsNullOrEmpty(f.CATEGORY) &&
                        f.ORDERNUM >= newFileVersion.ORDERNUM);

                foreach (var fileToReorder in filesToReorder)
                {
                    fileToReorder.ORDERNUM = fileToReorder.ORDERNUM + 1;
                }

                AssociationHelper.AssignUID(newFileVersion.Ref.GetEntityName(), newFileVersion.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);
                AssociationHelper.AssignUID("REF_FILE.ETAG", newFileVersion.ISN_REF_FILE, XSDFile.eTag, _ownerOrganizationRef.DUE);

                // The signers are computed here but never read later in this method.
                var signers = XSDFile.EDS.Where(eds => eds.EDSContact != null && eds.EDSContact.Contact.OfficialPerson != null).Select(eds => eds.EDSContact.Contact.OfficialPerson.UID).Distinct();

                // The old file's UID and ETAG associations are removed, after the new ones are
                // assigned, so the UID now leads only to the new version.
                AssociationHelper.DeleteUID(file.ISN_REF_FILE, file.Ref.GetEntityName());
                AssociationHelper.DeleteUID(file.ISN_REF_FILE, "REF_FILE.ETAG");
                CUSTOM_STORAGE_Helper.Save(timestampKeyName, Enumerable.Empty<string>(), Briraria.Delo96.Api.FolderContentType.ARMFolders, file.ISN_REF_FILE.ToString());
                // Passing the old file lets the same signers' old signatures on it be marked
                // deleted.
                RegisterFileEDS(XSDFile, newFileVersion, file, _prjRcHelper);
                // Restriction and access apply to the new version; the previous file keeps its own.
                RegisterFileRestriction(XSDFile.Restriction, newFileVersion);
                RegisterFileAccess(XSDFile.Access, newFileVersion);
                return newFileVersion;
            }
        }

        private void RegisterFileEDS(DeloFile XSDFile, REF_FILE_Entity file, Briraria.Delo96.Api.Entities.Helpers.IFileHelper fileHelper)
        {
            RegisterFileEDS(XSDFile, file, null, fileHelper);
        }

        /// <summary>
        /// Adds one signature row per EDS entry, with its content taken from the message resource.
        /// When the signer's organization and contact resolve to a DUE, the earlier signatures of
        /// that DUE on the file are marked deleted (ones added in this run are kept), and so are
        /// all of them on prevFile. A signer whose DUE belongs to a visa or sign row of the card is
        /// skipped, and no row is added.
        /// </summary>
        private void RegisterFileEDS(DeloFile XSDFile, REF_FILE_Entity file, REF_FILE_Entity prevFile, Briraria.Delo96.Api.Entities.Helpers.IFileHelper fileHelper)
        {
            //Регистрация ЭП файла
            foreach (EDS rfe in XSDFile.EDS)
            {
                ResourceInfo resource = _info.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == rfe.ResourceID);

                string path = ResourcePath(resource.UniqueName);

                if (!File.Exists(path))
                {
                    Err(-1, "Файл не найден: " + path, true);
                }

                // Stays null when the contact cannot be resolved; the signature is then added
                // without a person and nothing is deleted.
                string duePerson = null;

                if (rfe.EDSContact != null &&
                    rfe.EDSContact.Contact != null &&
                    rfe.EDSContact.Contact.Organization != null)
                {
                    // Для обработки проекта не удалять подписи, которых нет в входящем письме

                    var org = AssociationHelper.Entity<ORGANIZ_CL_Entity>(rfe.EDSContact.Contact.Organization.UID);
                    if (org != null)
                    {
                        var contact = GetContact((ORGANIZ_CL_Ref)org.Ref, rfe.EDSContact.Contact);
                        if (contact != null && contact.Entity != null)
                        {
                            if (contact.Entity != null)
                            {
                                var extDue = ClassifHelper.Contact2Department(contact).DUE;
                                if (_prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Any(pvs => pvs.DUE_PERSON == extDue))
                                    continue; //В проекте есть визирующий с таким вкружением 
                                duePerson = extDue;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(duePerson))
                    {
                        var oldEds = file.REF_FILE_EDS_List.Where(eds => eds.DUE_PERSON == duePerson && eds._State != EntityStateEnum.Added);
                        foreach (var edsToRemove in oldEds)
                            edsToRemove._State = EntityStateEnum.Deleted;

                        if (prevFile != null)
                        {
                            oldEds = prevFile.REF_FILE_EDS_List.Where(eds => eds.DUE_PERSON == duePerson);
                            foreach (var edsToRemove in oldEds)
                                edsToRemove._State = EntityStateEnum.Deleted;
                        }
                    }
                }

                var newEds = fileHelper.Append_REF_FILE_EDS((REF_FILE_Ref)file.Ref);

                RefFileHelper.SetContents(newEds, path);
                // No certificate link; the certificate owner text from the message is kept
                // instead.
                newEds.ID_CERTIFICATE = null;
                newEds.CERTIFICATE_OWNER = rfe.Certificate;
                newEds.ISN_SIGN_KIND = (int?)rfe.KindID;
                newEds.SIGN_TEXT = rfe.Type;
                newEds.SIGNING_DATE = rfe.Date;
                newEds.DUE_PERSON = duePerson;
                // The signature is attributed to the user running this processing.
                newEds.ISN_USER = Convert.ToInt64(WorkContext.Current.UserID);
            }
        }

        /// <summary>
        /// Builds "Версия от &lt;new stamp&gt;_&lt;new description&gt;", then adds "_к файлу
        /// '&lt;previous&gt;'" when the previous description differs, and finally "_&lt;sender
        /// name&gt;". Example: the old "Версия от &lt;old stamp&gt;_Draft_к файлу 'Plan'_OrgX" is
        /// reduced to "Draft". With the new description "Final" the result is "Версия от &lt;new
        /// stamp&gt;_Final_к файлу 'Draft'_OrgX".
        /// </summary>
        protected string GetFileDescription(string newDescription, string oldDescription, DateTime newStamp, DateTime oldStamp)
        {
            var stamped = string.Empty;
            var oldDesc = oldDescription;
            var versionTemplate = "Версия от {0:dd\\/MM\\/yyyy HH\\-mm\\-ss}_";
            var underscoreReplacement = "_к файлу";

            stamped += string.Format(versionTemplate, newStamp);
            stamped += newDescription;

            // The stamp contains no underscore, so the first '_' is the one that ends the stamp,
            // and the text after it is the earlier description.
            if (oldDesc.StartsWith(string.Format(versionTemplate, oldStamp)))
            {
                oldDesc = oldDesc.Substring(oldDesc.IndexOf('_') + 1);
            }
            if (oldDesc.Contains(underscoreReplacement))
            {
                oldDesc = oldDesc.Substring(0, oldDesc.IndexOf(underscoreReplacement));
            }
            if (newDescription != oldDesc)
            {
                stamped += string.Format("{0} '{1}'", underscoreReplacement, oldDesc);
            }

            stamped += "_" + _sender.CLASSIF_NAME;
            return stamped;
        }

        /// <summary>
        /// Returns false when the stored ETAG equals the incoming eTag, or when the message is
        /// older than the stored send time. An unparsable or missing time leaves oldStamp at
        /// DateTime.MinValue, so any message passes that check.
        /// </summary>
        protected bool FileUpdateValid(string eTag, long fileID, out DateTime oldStamp)
        {
            oldStamp = DateTime.MinValue;
            var fileIdAssoc = new SEV_ASSOCIATION_Ref("ISN#" + fileID.ToString(), "REF_FILE.ETAG");
            var entity = fileIdAssoc.Entity;
            if (entity != null && entity.GLOBAL_ID == eTag)
                return false;

            var timestampKeyName = string.Format(ObjectSendTimePrefix, "REF_FILE", fileID);
            var oldTimestampWithID = CUSTOM_STORAGE_Helper.Load(timestampKeyName).FirstOrDefault();
            DateTime.TryParse(oldTimestampWithID, out oldStamp);
            if (_info.Header.Time < oldStamp)
                return false; //Новый документ "устарел" относительно уже загруженного - игнорируем его
            return true;
        }

        /// <summary>
        /// Appends the message to Warning only when the condition holds, and returns the condition
        /// so a caller can warn and skip in one test.
        /// </summary>
        private bool Warn(bool condition, string message)
        {
            if (condition)
            {
                if (this.Warning != null) this.Warning += Environment.NewLine;
                this.Warning += message;
            }
            return condition;
        }

        /// <summary>
        /// Always throws, so no code after an Err call runs. The text of the thrown exception is
        /// the one AppTrace.Err produces from the message and arguments.
        /// </summary>
        private void Err(int code, string message, params object[] args)
        {
            throw new SevLogicException(AppTrace.Err(message, args).Message, code);
        }

        /// <summary>
        /// Writes everything staged in the change set; nothing above is persisted before this call.
        /// </summary>
        internal void SaveChanges()
        {
            _prjRcHelper.Changes.Save();
        }

        /// <summary>
        /// Shortcut to the helper's change set.
        /// </summary>
        Changes Changes { get { return _prjRcHelper.Changes; } }
    }
}
