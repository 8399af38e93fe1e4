/*
 * Builds outgoing editing reports for a document or project record and drops them into the
 * exchange output folder. The entry method checks the record's type and hands it to a document or
 * project helper. The shared base constructor resolves the owner organization, the original
 * organization (from the stored association), the sender organization (from the incoming passport
 * header) and their exchange participants. Each report loads the passport and rule stored per
 * record, participant and owner, and can update that passport. It then composes an Editing text
 * and runs two host commands in order: one writes the message into a fresh folder, and the other
 * wraps that folder in an envelope file.
 */
using System;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.Utils;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using System.Linq;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo.Sev.Service
{
    [Obsolete("ReportHelper is obsolete. Use ReportMessageHelper instead.")]
    public static class ReportHelper
    {
        /// <summary>
        /// Throws for any entity other than a document or project record. dueOwner identifies the
        /// owner organization, and senderDocumentInfo is the incoming passport whose subscriptions
        /// and ReturnID may be copied into the stored one. full only controls whether ReturnID is
        /// set before or after the stored passport is saved.
        /// </summary>
        public static void CreateEditingReport(string dueOwner, EntityBase reportObject, DocumentInfo senderDocumentInfo, bool full)
        {
            if (!(reportObject is DOC_RC_Entity) && !(reportObject is PRJ_RC_Entity))
                throw new Exception("Запуск отчета о редактировании возможен только для документов и проектов.");
            var document = reportObject as DOC_RC_Entity;
            var project = reportObject as PRJ_RC_Entity;
            // The type guard above ensures exactly one of the two casts is non-null, so the
            // document branch never receives null.
            IReportHelper helper = project != null
                                       ? (IReportHelper)
                                         new ProjectReportHelper(project, senderDocumentInfo, dueOwner, full)
                                       : new DocumentReportHelper(document, senderDocumentInfo, dueOwner, full);
            helper.CreateReport();
        }
    }

    internal interface IReportHelper
    {
        void CreateReport();
    }

    /// <summary>
    /// All state is resolved once in the constructor and then only read by the subclasses'
    /// CreateReport, so each helper instance serves a single report run.
    /// </summary>
    internal abstract class BaseReportHelper<T> : IReportHelper
        where T : EntityBase
    {
        protected T _reportObject;
        protected DocumentInfo _passport;
        protected ORGANIZ_CL_Entity _owner;
        protected ORGANIZ_CL_Entity _originalOrganization;
        protected ORGANIZ_CL_Entity _senderOrganization;

        protected SEV_PARTICIPANT_Entity _originalParticipant;
        protected SEV_PARTICIPANT_Entity _senderParticipant;

        protected string _out;

        protected bool _isFull;

        protected bool _senderIsOriginal
        {
            // Organizations are compared by DUE rather than by reference. This flag selects both
            // the passport-update path and the wording of the report text.
            get { return _originalOrganization.DUE == _senderOrganization.DUE; }
        }

        internal BaseReportHelper(T reportObject, DocumentInfo passport, string dueOwner, bool full)
        {
            _reportObject = reportObject;
            _passport = passport;
            _owner = new ORGANIZ_CL_Ref(dueOwner).Entity;
            SEV_ASSOCIATION_Entity asc = AssociationHelper.Load(_reportObject.Ref);
            // The original organization is the one recorded as SENDER_ID in the association stored
            // for this record. The sender organization is whoever appears in the incoming passport
            // header, so the two differ when the record arrived through an intermediary.
            _originalOrganization = new ORGANIZ_CL_Ref(asc.SENDER_ID).Entity;
            _senderOrganization = AssociationHelper.Entity<ORGANIZ_CL_Entity>(_passport.Header.Sender.Contact.Organization.UID);
            
            // Either participant can be null when the organization is not an exchange participant.
            // Each is checked before use: the original one in CreateOwnerReport and in the project
            // CreateReport, the sender in CreateSenderReport.
            _originalParticipant = ParticipantHelper.ParticipantByOrganiz(_originalOrganization.Ref);
            _senderParticipant = ParticipantHelper.ParticipantByOrganiz(_senderOrganization.Ref);


            // Every report created by this helper gets its own GUID-named subfolder under this Out
            // directory.
            _out = System.IO.Path.Combine(SevConfigHelper.GetDirectory(), "Out");
            _isFull = full;
        }

        public abstract void CreateReport();

        /// <summary>
        /// Creates the folder if needed and passes the passport as serialized XML to the
        /// SEV_MakeEditingMessage host command, together with the Editing object, the folder path
        /// and the owner DUE. The message content itself is produced by that command.
        /// </summary>
        internal void MakeEditingMessage(string messageDirectory, DocumentInfo documentInfo, Editing editing, string ownerDue)
        {
            if (!System.IO.Directory.Exists(messageDirectory))
                System.IO.Directory.CreateDirectory(messageDirectory);
            CmdArguments arguments = new CmdArguments();
            arguments.Add("aDocInfo",XmlSerializationHelper.SerializeToXml(documentInfo));
            arguments.Add("aEditing",editing);
            arguments.Add("aMessageDirectory", messageDirectory);
            arguments.Add("aDueOwner", ownerDue);
            WorkContext.Current.Head.Execute("SEV_MakeEditingMessage",arguments);
        }

        /// <summary>
        /// Does nothing when the message folder does not exist. CreateReport always calls
        /// MakeEditingMessage first, and that call creates the folder.
        /// </summary>
        internal void CreateEnvelop(string messageDirectory, long participantID)
        {
            if (!System.IO.Directory.Exists(messageDirectory))
                return;
            CmdArguments arguments = new CmdArguments();
            arguments.Add("aParticipantID", participantID);
            arguments.Add("aMessageDir", messageDirectory);
            arguments.Add("aSubject", "Отчет СЭВ");
            arguments.Add("aBody", "");
            // aEnvelop is an output slot; the command is expected to fill it, and it is read back
            // after Execute.
            arguments.Add("aEnvelop", null);
            WorkContext.Current.Head.Execute("SEV_CreateEnvelop", arguments);
            var envelop = (XSD.Envelop)arguments["aEnvelop"];
            // The envelope file goes next to the message folder, in its parent, and is named after
            // the envelope's MessageDir. For example, a folder Out/<guid> produces
            // Out/<MessageDir>.env.
            string envelopFile =
                System.IO.Path.Combine(System.IO.Directory.GetParent(messageDirectory).FullName,
                                       envelop.MessageDir + ".env");
            XmlSerializationHelper.SerializeToFile(envelop, envelopFile);
        }
    }

    internal class DocumentReportHelper : BaseReportHelper<DOC_RC_Entity>
    {
        public DocumentReportHelper(DOC_RC_Entity document, DocumentInfo passport, string ownerDue, bool full)
            : base(document, passport, ownerDue, full)
        {

        }

        /// <summary>
        /// The sender report runs first and the owner report second. Each has its own guards, so
        /// either, both or neither may produce a message.
        /// </summary>
        public override void CreateReport()
        {
            CreateSenderReport();
            CreateOwnerReport();
        }

        /// <summary>
        /// Returns silently, with no report, when the original organization is not a participant,
        /// or when no passport or rule is stored for this document, participant and owner.
        /// </summary>
        void CreateOwnerReport()
        {
            if (_originalParticipant == null)
                return;
            DocumentInfo passport = SevCustomStorageHelper.LoadPassprot(_reportObject.ISN_DOC, _originalParticipant.ISN_LCLASSIF, _owner.ISN_LCLASSIF);
            if (passport == null)
                return;
            SendReportRule rule = SevCustomStorageHelper.LoadReportRule(_reportObject.ISN_DOC,
                                                                        _originalParticipant.ISN_LCLASSIF,
                                                                        _owner.ISN_LCLASSIF);
            if (rule == null)
                return;

            // Only when the sender is the original is the stored passport refreshed from the
            // incoming one. If rule Update is set, the subscriptions are taken from the incoming
            // passport. Unless StopDayCalc is set, the old deadline is then put back. For example,
            // stored 10, incoming 5, Update on and StopDayCalc off gives the incoming
            // subscriptions with StopDayCount 10.
            if (_senderIsOriginal)
            {
                int StopDayCountTemp = passport.Subscriptions.StopDayCount;
                if (rule.NotificationConfig.UpdateOptions.Update)
                    passport.Subscriptions = _passport.Subscriptions;

                if (!rule.NotificationConfig.UpdateOptions.StopDayCalc)
                    passport.Subscriptions.StopDayCount = StopDayCountTemp;

                // SavePassport serializes immediately. With full set, the new ReturnID is
                // therefore persisted; otherwise the saved copy keeps the old ReturnID and only
                // the in-memory passport used for the message gets the new one.
                if (_isFull)
                {
                    passport.Header.ReturnID = _passport.Header.ReturnID;
                    SevCustomStorageHelper.SavePassport(_reportObject.ISN_DOC, _originalParticipant.ISN_LCLASSIF,
                                                        _owner.ISN_LCLASSIF,
                                                        passport);
                }
                else
                {
                    SevCustomStorageHelper.SavePassport(_reportObject.ISN_DOC, _originalParticipant.ISN_LCLASSIF,
                                                        _owner.ISN_LCLASSIF,
                                                        passport);
                    passport.Header.ReturnID = _passport.Header.ReturnID;
                }
            }

            // No report is sent unless registration is subscribed and the deadline has not passed.
            // For example, with StopDayCount 3, reports stop once the current time reaches
            // DOC_DATE plus 3 days, including the time of day.
            if (!passport.Subscriptions.Registration.Include
                || DateTime.Now >= _reportObject.DOC_DATE.AddDays(passport.Subscriptions.StopDayCount))
                return;

            string[] includedSubscriptions = BuildSubscriptionsArray(passport.Subscriptions, rule.NotificationConfig);
            Editing editing = new Editing();
            // Single throws unless the passport's document list has exactly one main document.
            editing.DocumentID = passport.DocumentList.Document.Single(d => d.MainDocument).UID;
            // The report names the sender organization only when it differs from the original one.
            // The deadline printed is the day count, not a date.
            editing.Text = _senderIsOriginal
                               ? String.Format(
                                   "документ, зарегистрированный за № {0} от {1:dd.MM.yyyy}<br/>Доклады: {2}. Срок отправки докладов: {3}",
                                   _reportObject.FREE_NUM, _reportObject.DOC_DATE, String.Join(", ", includedSubscriptions),passport.Subscriptions.StopDayCount)
                               : String.Format(
                                   "документ, зарегистрированный за № {0} от {1:dd.MM.yyyy}, отправитель документа: {2}<br/>Доклады: {3}. Срок отправки докладов: {4}",
                                   _reportObject.FREE_NUM, _reportObject.DOC_DATE, _senderOrganization.CLASSIF_NAME,
                                   String.Join(", ", includedSubscriptions),passport.Subscriptions.StopDayCount);

            // The GUID gives each message its own folder, so repeated reports for the same record
            // do not overwrite one another.
            string messageDirectory = System.IO.Path.Combine(_out, Guid.NewGuid().ToString());
            MakeEditingMessage(messageDirectory, passport, editing, _owner.DUE);
            CreateEnvelop(messageDirectory, _originalParticipant.ISN_LCLASSIF);
        }

        /// <summary>
        /// Report back to the sender when the sender is not the original but is an exchange
        /// participant (a null one has no envelope to go to). It is driven by the
        /// incoming passport's subscriptions and deadline, with no stored rule.
        /// </summary>
        private void CreateSenderReport()
        {
            // The deadline here comes from the incoming passport's StopDayCount, not the stored
            // one, and is counted from the document's DOC_DATE.
            bool stopDateCome = DateTime.Now >= _reportObject.DOC_DATE.AddDays(_passport.Subscriptions.StopDayCount);
            
            if (!_senderIsOriginal && _senderParticipant != null && _passport.Subscriptions.Registration.Include && !stopDateCome)
            {
                Editing editing = new Editing();
                editing.DocumentID = _passport.DocumentList.Document.Single(d => d.MainDocument).UID;
                editing.Text = String.Format("документ, зарегистрированный за № {0} от {1:dd.MM.yyyy}, отправитель \"первичного\" документа: {2}",
                    _reportObject.FREE_NUM, _reportObject.DOC_DATE, _originalOrganization.CLASSIF_NAME);

                string messageDirectory = System.IO.Path.Combine(_out, Guid.NewGuid().ToString());
                MakeEditingMessage(messageDirectory, _passport, editing, _owner.DUE);
                CreateEnvelop(messageDirectory, _senderParticipant.ISN_LCLASSIF);
            }
        }

        /// <summary>
        /// Lists a subscription label only when both the passport and the rule enable it, in a
        /// fixed order. Forwarding and Consideration count as enabled in the rule for any
        /// DeliveryOption other than NONE. For example, passport reception and registration on,
        /// with the rule's registration on, gives only "Зарегистрирован".
        /// </summary>
        string[] BuildSubscriptionsArray(Subscriptions subsrc, NotificationConfig rule)
        {
            var result = new System.Collections.Generic.List<string>();
            if (subsrc.Reception.Include && rule.Reception.Include)
                result.Add("Принят");
            if (subsrc.Registration.Include && rule.Registration.Include)
                result.Add("Зарегистрирован");
            if (subsrc.Forwarding.Include && rule.Forwarding.Include != DeliveryOption.NONE)
                result.Add("Переадресован");
            if (subsrc.Redirection.Include && rule.Redirection.Include)
                result.Add("Направлен");
            if (subsrc.Consideration.Include && rule.Consideration.Include != DeliveryOption.NONE)
                result.Add("Рассмотрен");
            if (subsrc.Report.Include && rule.Report.Include)
                result.Add("Отчет исполнителя");
            if (subsrc.Answer.Include && rule.Answer.Include)
                result.Add("Ответ");
            return result.ToArray();
        }
    }

    internal class ProjectReportHelper : BaseReportHelper<PRJ_RC_Entity>
    {
        public ProjectReportHelper(PRJ_RC_Entity project, DocumentInfo passport, string ownerDue, bool full)
            : base(project, passport, ownerDue, full)
        {

        }

        /// <summary>
        /// Follows the document owner report: the same silent returns, ReturnID handling, deadline
        /// check and envelope to the original participant. It has no sender report and never copies
        /// subscriptions or adjusts StopDayCount from the rule.
        /// </summary>
        public override void CreateReport()
        {
            if (_originalParticipant == null)
                return;

            DocumentInfo passport = SevCustomStorageHelper.LoadPassprot(_reportObject.ISN_PRJ, _originalParticipant.ISN_LCLASSIF, _owner.ISN_LCLASSIF);
            if (passport == null)
                return;
            SendProjectReportRule rule = SevCustomStorageHelper.LoadProjectReportRule(_reportObject.ISN_PRJ, _originalParticipant.ISN_LCLASSIF, _owner.ISN_LCLASSIF);
            if (rule == null)
                return;
            
            if (_senderIsOriginal)
            {
                int StopDayCountTemp = passport.Subscriptions.StopDayCount;
                if (_isFull)
                {
                    passport.Header.ReturnID = _passport.Header.ReturnID;
                    SevCustomStorageHelper.SavePassport(_reportObject.ISN_PRJ, _originalParticipant.ISN_LCLASSIF,
                                                        _owner.ISN_LCLASSIF,
                                                        passport);
                }
                else
                {
                    SevCustomStorageHelper.SavePassport(_reportObject.ISN_PRJ, _originalParticipant.ISN_LCLASSIF, _owner.ISN_LCLASSIF,
                                                        passport);
                    passport.Header.ReturnID = _passport.Header.ReturnID;
                }
            }

            // The deadline is counted from PRJ_DATE plus the stored passport's StopDayCount.
            if (!passport.Subscriptions.Registration.Include ||
                DateTime.Now >= _reportObject.PRJ_DATE.AddDays(passport.Subscriptions.StopDayCount))
                return;
             
            string[] includedSubscriptions = BuildSubscriptionsArray(passport.Subscriptions, rule.NotificationConfig);
            
            Editing editing = new Editing();
            editing.DocumentID = passport.DocumentList.Document.Single(d => d.MainDocument).UID;
            editing.Text = _senderIsOriginal
                               ? String.Format(
                                   "документ, зарегистрированный за № {0} от {1:dd.MM.yyyy}<br/>Доклады: {2}. Срок отправки докладов: {3}",
                                   _reportObject.FREE_NUM, _reportObject.PRJ_DATE, String.Join(", ", includedSubscriptions),passport.Subscriptions.StopDayCount)
                               : String.Format(
                                   "документ, зарегистрированный за № {0} от {1:dd.MM.yyyy}, отправитель документа: {2}<br/>Доклады: {3}. Срок отправки докладов: {4}",
                                   _reportObject.FREE_NUM, _reportObject.PRJ_DATE, _senderOrganization.CLASSIF_NAME,
                                   String.Join(", ", includedSubscriptions),passport.Subscriptions.StopDayCount);

            string messageDirectory = System.IO.Path.Combine(_out, Guid.NewGuid().ToString());
            MakeEditingMessage(messageDirectory, passport, editing, _owner.DUE);
            CreateEnvelop(messageDirectory, _originalParticipant.ISN_LCLASSIF);

        }

        /// <summary>
        /// Only reception and registration are checked here, since the project rule config is
        /// consulted for just these two.
        /// </summary>
        string[] BuildSubscriptionsArray(Subscriptions subsrc, ProjectNotificationConfig rule)
        {
            var result = new System.Collections.Generic.List<string>();
            if (subsrc.Reception.Include && rule.Reception.Include)
                result.Add("Принят");
            if (subsrc.Registration.Include && rule.Registration.Include)
                result.Add("Зарегистрирован");
            return result.ToArray();
        }
    }
}
