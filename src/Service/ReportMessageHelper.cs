/*
 * Builds SEV report messages as folders under an output directory, records send status in the
 * database, and applies incoming reports, using transactions on WorkContext.Current.Head. Failure
 * and reception reports come straight from an incoming DocumentInfo. Document and project status
 * reports come from stored SEV_SUBSCRIBE records, each checked against a sending rule chosen by
 * participant, document group and owner department. A SHA-256 of a reduced copy of each status
 * report is compared with the stored HASH, and an unchanged report's folder is deleted rather than
 * kept. The CreateUpdateReport overloads chain BuildSubscriptionsArray, BuildEditing, an editing
 * builder and CreateEnvelopeToReportDirectory in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Holds no fields; the methods share only the database session reached through
    /// WorkContext.Current.Head and the report folders they write on disk.
    /// </summary>
    public static class ReportMessageHelper
    {
        #region Стандартные отчеты

        /// <summary>
        /// Создание отчета об ошибке
        /// </summary>
        /// <param name="documentInfo"></param>
        /// <param name="owner"></param>
        /// <param name="failure"></param>
        /// <returns></returns>
        public static List<string> MakeFailure(DocumentInfo documentInfo, ORGANIZ_CL_Entity owner, Failure failure, SevLogicException sevException)
        {
            // The reply's participant is the sender of the incoming message, looked up by its
            // organization UID before any transaction or folder exists.
            var participant = ParticipantHelper.ParticipantByUID(documentInfo.Header.Sender.Contact.Organization.UID);

            // reportDir starts empty so that, if a step fails before the path is built,
            // Directory.Exists on the empty string returns false in the catch and nothing is
            // deleted.
            var reportDir = string.Empty;
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                var parentOut = Path.Combine(SevConfigHelper.GetDirectory(), "Out");
                // Each report gets its own folder named by a fresh GUID in the standard hyphenated
                // 36-character form, so reports under the same Out folder get distinct paths.
                reportDir = Path.Combine(parentOut, $"{Guid.NewGuid()}");
                Directory.CreateDirectory(reportDir);
                // Header fields (return ID, sender EDMS data, main document identifiers) are
                // copied from the incoming message, which must therefore contain a document marked
                // as main.
                var reportHeaderParms = CreateHeaderParams(documentInfo);

                var reportBuilder = new DocumentReportBuilder(owner, participant);
                // The header is built with message type Failure before the failure details are
                // attached to the passport's notification.
                reportBuilder.BuildHeader(reportHeaderParms, DocumentMessageType.Failure);

                reportBuilder.Passport.Notification.Failure = failure;

                // RemoveAllLID runs before the optional sender swap below, so the contact swapped
                // in is taken from the incoming message as it stands.
                reportBuilder.RemoveAllLID();
                // For an unregistered-recipient failure the report's sender contact becomes the
                // first recipient contact of the incoming message; First throws if that list is
                // empty. Any other failure code keeps the sender set by the header step.
                if (failure.Code == (int)FailureCode.UnregisteredRecipient)
                {
                    reportBuilder.Passport.Header.Sender.Contact = documentInfo.Header.Recipient.Contact.First();
                }

                // Save runs inside the transaction, so an exception from it also rolls back and
                // removes the folder in the catch.
                reportBuilder.Save(reportDir);

                head.Commit();
            }
            catch
            {
                head.Rollback();
                // On failure the partly written directory, if any, is removed along with the
                // rollback, and the original exception is rethrown.
                if (Directory.Exists(reportDir))
                    Directory.Delete(reportDir, true);
                throw;
            }

            // Returns a one-element list holding the new folder path, the same list shape the
            // other report builders return.
            return new List<string> { reportDir };
        }

        /// <summary>
        /// Same flow as MakeFailure with message type Receipt: a new GUID folder under Out, header
        /// from the incoming message, reception time set, RemoveAllLID, Save; any failure rolls
        /// back, deletes the folder if it exists and rethrows.
        /// </summary>
        public static List<string> MakeReception(DocumentInfo documentInfo, ORGANIZ_CL_Entity owner)
        {
            var reportDir = string.Empty;
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                var parentOut = Path.Combine(SevConfigHelper.GetDirectory(), "Out");
                // The ToString form of the GUID gives the same text as the interpolated form used
                // in MakeFailure.
                reportDir = Path.Combine(parentOut, Guid.NewGuid().ToString());
                Directory.CreateDirectory(reportDir);
                var participant = ParticipantHelper.ParticipantByUID(documentInfo.Header.Sender.Contact.Organization.UID);
                var reportHeaderParms = CreateHeaderParams(documentInfo);

                var reportBuilder = new DocumentReportBuilder(owner, participant);
                reportBuilder.BuildHeader(reportHeaderParms, DocumentMessageType.Receipt);

                // Reception time is the local clock when the report is built, not a time taken
                // from the incoming message.
                reportBuilder.Passport.Notification.Reception = DateTime.Now;

                reportBuilder.RemoveAllLID();
                reportBuilder.Save(reportDir);

                head.Commit();
            }
            catch
            {
                head.Rollback();
                if (Directory.Exists(reportDir))
                    Directory.Delete(reportDir, true);
                throw;
            }

            return new List<string> { reportDir };
        }

        /// <summary>
        /// Appends a SEV_REPORT record to the registration card of the incoming message's main
        /// document, recording whether sending succeeded and when, and returns that record.
        /// </summary>
        public static SEV_REPORT_Entity MarkDocumentSendStatus(DocumentInfo docInfo, bool result, DateTime sendTime)
        {
            // The organization is the first recipient contact; its UID is mapped to a local
            // ORGANIZ_CL identifier, and an empty result throws here before any transaction is
            // opened.
            var organizUid = docInfo.Header.Recipient.Contact.First().Organization.UID;
            // The main document's type picks the card kind: Project gives PRJ_RC, any other type
            // DOC_RC. First throws if no document is marked main.
            var docType = docInfo.DocumentList.Document.Where(doc => doc.MainDocument).First().Type == DocumentType.Project ? "PRJ_RC" : "DOC_RC";
            var organizLocalId = AssociationHelper.LocalId(organizUid, "ORGANIZ_CL");

            if (string.IsNullOrEmpty(organizLocalId))
            {
                throw new Exception("Ошибка при поиске организации в SEV_ASSOCIATION");
            }

            SEV_REPORT_Entity resReport = null;

            // One Changes set collects the edits made through either card helper and is saved once
            // after the report fields are filled.
            var ch = new Changes();
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                if (docType == "PRJ_RC")
                {
                    // Project cards are found through the main document's VersionUID, while
                    // document cards below use its UID.
                    var prj_uid = docInfo.DocumentList.Document.Where(doc => doc.MainDocument).First().VersionUID;
                    var pRef = AssociationHelper.PrjRef(prj_uid);

                    var pHlpr = new PRJ_RC_Helper { PrjRc = EntityHelper.LoadForEdit<PRJ_RC_Entity>(pRef) };
                    pHlpr.Changes = ch;

                    resReport = pHlpr.Append_SEV_REPORT(new ORGANIZ_CL_Ref(organizLocalId));
                }
                else
                {
                    var rc_uid = docInfo.DocumentList.Document.Where(doc => doc.MainDocument).First().UID;
                    var dRef = AssociationHelper.DocRef(rc_uid);

                    var dHlpr = new DOC_RC_Helper { DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(dRef) };
                    dHlpr.Changes = ch;

                    resReport = dHlpr.Append_SEV_REPORT(new ORGANIZ_CL_Ref(organizLocalId));
                }

                resReport.EVENT_DATE = sendTime;
                // A true result records a Sended event, a false one an Error event.
                resReport.ISN_REPORT_EVENT = result ? (long)REPORT_EVENT_TYPE.Sended : (long)REPORT_EVENT_TYPE.Error;
                // The escaped slashes are literal, so the text is always day/month/four-digit year
                // followed by 24-hour hours:minutes, whatever date separator the current culture
                // uses.
                resReport.INFO = sendTime.ToString("dd\\/MM\\/yyyy HH:mm");
                resReport.RETURN_ID = docInfo.Header.ReturnID;
                // Changes are saved before Commit so the new record belongs to the open
                // transaction; an exception from either step is rolled back and rethrown.
                ch.Save();
                head.Commit();
            }
            catch
            {
                head.Rollback();
                throw;
            }

            return resReport;
        }

        /// <summary>
        /// Copies return ID, sender EDMS data and main document identifiers into header parameters.
        /// FirstOrDefault yields null when no document is main, and the reads below then throw, so
        /// callers need a message with a main document.
        /// </summary>
        private static ReportHeaderParms CreateHeaderParams(DocumentInfo documentInfo)
        {
            var mainDocInfo = documentInfo.DocumentList.Document.FirstOrDefault(d => d.MainDocument);

            return new ReportHeaderParms()
            {
                RETURN_ID = documentInfo.Header.ReturnID,
                EDMS_NAME = documentInfo.Header.Sender.EDMS.Name,
                EDMS_VERSION = documentInfo.Header.Sender.EDMS.Version,
                EDMS_UID = documentInfo.Header.Sender.EDMS.UID,

                DOC_UID = mainDocInfo.UID,
                DOC_VERSION_UID = mainDocInfo.VersionUID,
                DOC_NUMBER = mainDocInfo.RegistrationInfo.Number,
                DOC_DATE = mainDocInfo.RegistrationInfo.Date,
                DOC_GROUP = mainDocInfo.Group.Name,
                DOC_GROUP_UID = mainDocInfo.Group.UID,
            };
        }

        /// <summary>
        /// Rebuilds the same header parameters from the values saved on a subscription record, so
        /// status reports built later need no DocumentInfo.
        /// </summary>
        private static ReportHeaderParms CreateHeaderParams(SEV_SUBSCRIBE_Entity subscribe)
        {
            return new ReportHeaderParms()
            {
                RETURN_ID = subscribe.RETURN_ID,
                EDMS_NAME = subscribe.EDMS_NAME,
                EDMS_VERSION = subscribe.EDMS_VERSION,
                EDMS_UID = subscribe.EDMS_UID,
                DOC_UID = subscribe.DOC_UID,
                DOC_VERSION_UID = subscribe.DOC_VERSION_UID,
                DOC_NUMBER = subscribe.DOC_NUMBER,
                DOC_DATE = subscribe.DOC_DATE,
                DOC_GROUP = subscribe.DOC_GROUP,
                DOC_GROUP_UID = subscribe.DOC_GROUP_UID,
            };
        }

        /// <summary>
        /// Turns a subscription record into a Subscriptions object with thirteen events, each
        /// Include flag set by HasSubscription for one subscription code; the Report event is fed
        /// by the execution-information code.
        /// </summary>
        private static Subscriptions SubscribeToSubscriptions(SEV_SUBSCRIBE_Entity subscribe)
        {
            var subsrc = new SEV_SUBSCRIBE_Helper(subscribe);
            return new Subscriptions()
            {
                Reception = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_RECEPTION) },
                Registration = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_REGISTRATION) },
                Forwarding = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_FORWARDING) },
                Consideration = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_CONSIDERATION) },
                Report = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_EXECUTION_INFORMATION) },
                Redirection = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_REDIRECTION) },
                Answer = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_ANSWER) },
                VisaDirection = new SubscriptionEvent() { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_VISA_DIRECTION) },
                SignDirection = new SubscriptionEvent() { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_SIGN_DIRECTION) },
                VisaInformation = new SubscriptionEvent() { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_VISA_INFORMATION) },
                SignInformation = new SubscriptionEvent() { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_SIGN_INFORMATION) },
                ProjectRegistrationSubscription = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_PROJECT_REGISTRATION) },
                AddresseeRegSubscription = new SubscriptionEvent { Include = subsrc.HasSubscription(SEV_SUBSCRIPTION.SEV_SUBSC_ADDRESSEE_REG) },
            };
        }

        #endregion

        #region Доклады по документу

        /// <summary>
        /// Single throws unless exactly one document is main. With labels Принят and
        /// Зарегистрирован the second line reads "Доклады: Принят, Зарегистрирован."; an empty
        /// label array leaves "Доклады: ." after the registration number and the dd.MM.yyyy date.
        /// </summary>
        private static Editing BuildEditing(string freeNum, DateTime docDate, DocumentInfo documentInfo, string[] subscriptions)
        {
            return new Editing()
            {
                DocumentID = documentInfo.DocumentList.Document.Single(d => d.MainDocument).UID,
                Text = $"документ, зарегистрированный за № {freeNum} от {docDate:dd.MM.yyyy}" +
                $"<br/>Доклады: {string.Join(", ", subscriptions)}."
            };
        }

        /// <summary>
        /// Writes an envelope next to a finished report folder: Report.xml in the folder supplies
        /// the recipient, the recipient's participant supplies ISN_LCLASSIF, and the envelope goes
        /// to the folder path plus ".env".
        /// </summary>
        private static void CreateEnvelopeToReportDirectory(string directory)
        {
            AppTrace.Info("Обработка директории отчета '{0}'", directory);
            var info = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(directory, "Report.xml"));

            // Only the first recipient contact is used; an empty contact array throws here.
            var participant = ParticipantHelper.ParticipantByUID(info.Header.Recipient.Contact[0].Organization.UID);
            if (participant == null)
            {
                throw new Exception($"Отсутствует участник СЭВ с идентификатором {info.Header.Recipient.Contact[0].Organization.UID}");
            }

            // The envelope is named after the folder's last path segment, taken by
            // Path.GetFileName.
            var env = DocumentMessageHelper.CreateEnvelope(participant.ISN_LCLASSIF, Path.GetFileName(directory), "Отчет СЭВ");

            var envelopePath = directory + ".env";
            XmlSerializationHelper.SerializeToFile(env, envelopePath);
        }

        /// <summary>
        /// Builds status reports for one document card, one per subscription, and returns only the
        /// folders whose report is new or changed.
        /// </summary>
        public static List<string> CreateReport(long isn, string outDirectory, List<SEV_SUBSCRIBE_Entity> subscribes = null)
        {
            var subResult = new List<string>();

            // A card that can't be loaded returns the empty list before any transaction is opened.
            var doc = EntityHelper.Load<DOC_RC_Entity>(new DOC_RC_Ref(isn), LoadOptions.Reload);
            if (doc == null)
            {
                return subResult;
            }
            // With no list passed in, subscriptions are searched by ISN_DOC and the KIND_DOC
            // criterion "1|2|3"; a list passed in, even an empty one, is used as is.
            if (subscribes == null)
            {
                var query = new Query<SEV_SUBSCRIBE_Entity>();
                query.SetCriterion(q => q.ISN_DOC, isn);
                query.SetCriterion(q => q.KIND_DOC, "1|2|3");
                subscribes = EntityHelper.Search(query);
            }

            var head = WorkContext.Current.Head;
            // One transaction covers the whole loop; errors for a single subscription are caught
            // inside the loop, so only errors outside it roll back.
            head.BeginDbTran();
            try
            {
                foreach (var subscribe in subscribes)
                {
                    // The folder path is computed per subscription from the document; the folder
                    // is kept only when its report is new or changed.
                    var reportDir = Path.Combine(outDirectory, FolderNameHelper.GetFolderName(doc));
                    try
                    {
                        Directory.CreateDirectory(reportDir);

                        // владелец
                        var owner = new ORGANIZ_CL_Ref(subscribe.DUE_OWNER_ORGANIZ).Entity;
                        // Each absent piece (owner, participant, owner department, sending rule,
                        // subscriptions) throws, which the catch below turns into a log entry and
                        // deletion of this subscription's folder before the loop moves on.
                        if (owner == null)
                        {
                            throw AppTrace.Err("Отсутствует владелец");
                        }

                        // участник
                        var participant = new SEV_PARTICIPANT_Ref(subscribe.PARTICIPANT_ISN).Entity;
                        if (participant == null)
                        {
                            throw AppTrace.Err("Отсутствует участник СЭВ");
                        }

                        var subscriptions = SubscribeToSubscriptions(subscribe);
                        // TASKS_UIDS is comma-separated; null becomes an empty array and empty
                        // entries are dropped, so "a,,b" yields the two IDs a and b.
                        var conclusions = (subscribe.TASKS_UIDS ?? string.Empty).Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                        var reportHeaderParms = CreateHeaderParams(subscribe);

                        // правило отправки
                        var ownerDepartment = owner.DUE.GetDepartmentLinkFromOrganization();
                        if (ownerDepartment == null)
                        {
                            throw AppTrace.Err("Отсутствует подразделение владельца");
                        }

                        // The rule is chosen by participant, the document's group, the owner's
                        // department and the SendReport service type; its SCRIPT_CONFIG XML holds
                        // the SendReportRule.
                        var rule = RuleHelper.Rule((SEV_PARTICIPANT_Ref)participant.Ref, doc.DOCGROUP_Ref, ownerDepartment, (long)SevOutService.ServiceType.SendReport);
                        if (rule == null)
                        {
                            throw AppTrace.Err("Отсутствует правило отправки докладов");
                        }

                        var sendRule = XmlSerializationHelper.DeserializeFromXml<SendReportRule>(rule.SCRIPT_CONFIG);

                        // строим отчет
                        var reportBuilder = new DocumentReportBuilder(owner, participant);
                        // When HasSubscriptions is false for this rule and these subscription
                        // flags, the subscription is skipped through the catch and its folder
                        // deleted.
                        if (!reportBuilder.HasSubscriptions(sendRule, subscriptions))
                        {
                            throw AppTrace.Err("Отсутствуют подписки");
                        }

                        reportBuilder.BuildHeader(reportHeaderParms, DocumentMessageType.Report);

                        reportBuilder.CheckIODOrganization(doc);
                        reportBuilder.BuildNotification(doc, sendRule, subscriptions, conclusions);

                        // CreateRequiredUID runs only for a card that has an association record.
                        if (AssociationHelper.Load(doc.Ref) != null)
                        {
                            reportBuilder.CreateRequiredUID();
                        }

                        reportBuilder.RemoveInfo(sendRule);

                        // File contents are exported into the folder before RemoveAllLID and
                        // before the hash check, so an unchanged report's folder is deleted with
                        // these files in it.
                        reportBuilder.ExportFileContents(reportDir);
                        reportBuilder.RemoveAllLID();

                        // проверка на изменения и сохранение
                        var subForEdit = EntityHelper.Reload<SEV_SUBSCRIBE_Entity>(subscribe, LoadOptions.ForEdit);

                        // Serializing the passport and reading it back gives a separate ReportInfo
                        // graph, so the reductions below change only the hash input, never the
                        // passport that Save writes.
                        var reportStr = XmlSerializationHelper.SerializeToXml(reportBuilder.Passport, Encoding.UTF8);
                        var reportInfo = XmlSerializationHelper.DeserializeFromXml<ReportInfo>(reportStr);

                        // Для расчета хэша нужно убрать из xml информацию о выгруженном устройстве. 
                        // Для этого делаем десериализацию без данных о клиенте (Header)
                        // Так же удаляем данные об устройстве (UID, ComputerName, InstallationUID)
                        // Так же некоторые данные о организации
                        reportInfo.Header = null;
                        // Contacts in documents, signatures on their files, authors, visas,
                        // addressees, writers and approvals are cut to the organization UID
                        // without address or electronic contact, so those details don't alter the
                        // hash. DocumentList itself must be non-null.
                        reportInfo.DocumentList.Document?.ForEach(doc => 
                        { 
                            doc.File?.ForEach(file =>
                            {
                                file.EDS?.ForEach(eds =>
                                {
                                    RemoveOrgFromContact(eds?.EDSContact?.Contact);
                                });
                            });
                            doc.Author?.ForEach(author =>
                            {
                                RemoveOrgFromContact(author.Contact);
                            });
                            doc.Visa?.ForEach(visa =>
                            {
                                RemoveOrgFromContact(visa.Contact);
                            });
                            doc.Addressee?.ForEach(addressee =>
                            {
                                RemoveOrgFromContact(addressee.Contact);
                            });
                            doc.Writer?.ForEach(writer =>
                            {
                                RemoveOrgFromContact(writer.Contact);
                            });
                            doc.Approval?.ForEach(approval =>
                            {
                                RemoveOrgFromContact(approval.Contact);
                                approval.File?.ForEach(file =>
                                {
                                    file.EDS?.ForEach(eds =>
                                    {
                                        RemoveOrgFromContact(eds.EDSContact?.Contact);
                                    });
                                });
                                RemoveOrgFromContact(approval.ParentContact);
                            });
                        });

                        // Task authors and controllers are read without null checks, so each task
                        // needs both; a missing one throws and the subscription is skipped through
                        // the catch.
                        reportInfo.TaskList?.Task?.ForEach(task =>
                        {
                            RemoveOrgFromContact(task.Author.Contact);
                            RemoveOrgFromContact(task.Control.Contact);
                            task.File?.ForEach(file =>
                            {
                                file.EDS?.ForEach(eds =>
                                {
                                    RemoveOrgFromContact(eds?.EDSContact?.Contact);
                                });
                            });
                            task.Executor?.ForEach(executer =>
                            {
                                RemoveOrgFromContact(executer.Contact);
                                executer.File?.ForEach(file =>
                                {
                                    file.EDS?.ForEach(eds =>
                                    {
                                        RemoveOrgFromContact(eds?.EDSContact?.Contact);
                                    });
                                });
                            });
                        });

                        // Contacts in forwarding, redirection, direction and
                        // addressee-registration notifications are reduced the same way; a null
                        // Notification or list is skipped.
                        reportInfo.Notification?.Forwarding?.ForEach(forwarding =>
                        {
                            RemoveOrgFromContact(forwarding.Contact);
                        });

                        reportInfo.Notification?.Redirection?.ForEach(redirection =>
                        {
                            RemoveOrgFromContact(redirection.Contact);
                        });

                        reportInfo.Notification?.Direction?.ForEach(direction =>
                        {
                            RemoveOrgFromContact(direction.Contact);
                        });

                        reportInfo.Notification?.AddresseeRegNotification?.ForEach(addresseeRegNotification =>
                        {
                            RemoveOrgFromContact(addresseeRegNotification.Contact);
                        });

                        // The hash is taken from this serialized form, so the same report must
                        // serialize to the same text on each run for an unchanged report to be
                        // recognised.
                        reportStr = XmlSerializationHelper.SerializeToXml(reportInfo);
                        
                        // Для контроля изменения надо расчитать контрольную сумму 
                        using var hash = SHA256.Create();
                        // SHA-256 over the UTF-16 bytes gives 32 bytes; BitConverter writes pairs
                        // such as "AB-0F-…", which become "ab0f…" once dashes are removed and
                        // letters lowered, 64 characters in all.
                        var binValue = hash.ComputeHash(Encoding.Unicode.GetBytes(reportStr));
                        var strValue = BitConverter.ToString(binValue).Replace("-", string.Empty).ToLower();

                        // The stored HASH comes from the record as loaded at the start; a null
                        // stored value never equals a computed one, so a first run always writes
                        // the report.
                        if (subscribe.HASH != strValue)
                        {
                            // Отчет обновили - записываем
                            reportBuilder.Save(reportDir);

                            // The new hash is saved through its own Changes set inside the outer
                            // transaction, so it persists only if the loop's transaction commits.
                            subForEdit.HASH = strValue;
                            var changes = new Changes();
                            changes.Put(subForEdit);
                            changes.Save();

                            subResult.Add(reportDir);
                        }
                        else
                        {
                            // An unchanged report leaves no folder behind and is not returned.
                            Directory.Delete(reportDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The full exception text is logged and the folder removed without
                        // rethrowing, so the transaction still commits the hashes saved for the
                        // other subscriptions.
                        AppTrace.Err(ex.ToString());
                        Directory.Delete(reportDir, true);
                    }
                }

                head.Commit();
            }
            catch
            {
                head.Rollback();
                throw;
            }

            return subResult;
        }

        /// <summary>
        /// Cuts a contact down for hashing: the organization is replaced by a new one holding only
        /// its UID, and Econtact and Address are cleared. A null contact is ignored; one without an
        /// organization only loses Econtact and Address.
        /// </summary>
        private static void RemoveOrgFromContact(Contact contact)
        {
            if (contact?.Organization != null)
            {
                contact.Organization = new Organization { UID = contact.Organization.UID };
            }
            if (contact != null)
            {
                contact.Econtact = null;
                contact.Address = null;
            }
        }

        /// <summary>
        /// Applies msgDir/Report.xml to the card in hlpr using the receive rule, owner department
        /// and sending organization. Failures are rethrown as SevLogicException with code -2 for a
        /// SevLogicException, -3 for any other exception, and -1 for a warning after commit.
        /// </summary>
        public static void ReceiveReport(DOC_RC_Helper hlpr, string msgDir, string scriptConfig, string dueOwner, string dueSender)
        {
            var xmlFilename = Path.Combine(msgDir, "Report.xml");

            var receiveRule = XmlSerializationHelper.DeserializeFromXml<ReceiveReportRule>(scriptConfig);
            var department = dueOwner.GetDepartmentLinkFromOrganization();
            var senderOrg = new ORGANIZ_CL_Ref(dueSender);

            string warningMessage = null;
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                var fillHelper = new DocumentReportFillHelper(hlpr, msgDir, 
                    XmlSerializationHelper.DeserializeFromFile<ReportInfo>(xmlFilename, SevSerializer.ReportInfoSerializer), 
                    receiveRule.ScriptConfig, department, senderOrg);

                // The initial document is located first; MarkDocRc runs only when LoadSEV_REPORT
                // returns true, while SaveChanges runs in both cases.
                fillHelper.FindInitialDoc();

                if (fillHelper.LoadSEV_REPORT())
                {
                    fillHelper.MarkDocRc();
                }

                fillHelper.SaveChanges();

                head.Commit();

                warningMessage = fillHelper.Warning;
            }
            catch (SevLogicException ex)
            {
                // The new exception carries only the message text, not the caught exception's
                // stack trace.
                head.Rollback();
                AppTrace.Warn(ex.Message);
                throw new SevLogicException(ex.Message, -2);
            }
            catch (Exception ex)
            {
                head.Rollback();
                AppTrace.Err(ex.Message);
                throw new SevLogicException(ex.Message, -3);
            }

            // The warning is raised only after the commit, so saved changes stay in the database
            // while the caller still gets a SevLogicException with code -1.
            if (!string.IsNullOrEmpty(warningMessage))
            {
                AppTrace.Warn(warningMessage);
                throw new SevLogicException(warningMessage, -1);
            }
        }

        #region Обновление ДЛ

        /// <summary>
        /// Sends an editing notice for a registered document: labels from the message's
        /// subscriptions filtered by config, text from BuildEditing, folders from CreateEditing,
        /// then an envelope for each folder.
        /// </summary>
        public static void CreateUpdateReport(DOC_RC_Entity doc, DocumentInfo documentInfo, 
            ORGANIZ_CL_Ref ownerRef, SEV_PARTICIPANT_Ref participantRef, NotificationConfig config)
        {
            var subscriptions = BuildSubscriptionsArray(documentInfo.Subscriptions, config);
            var editing = BuildEditing(doc.FREE_NUM, doc.DOC_DATE, documentInfo, subscriptions);

            var reportDirs = CreateEditing(doc.ISN_DOC, editing, participantRef.ISN_LCLASSIF, ownerRef.DUE);
            foreach (var reportDir in reportDirs)
            {
                // Envelopes are written after CreateEditing has committed, outside its
                // transaction; a failure here reaches the caller with the report folder already
                // saved.
                CreateEnvelopeToReportDirectory(reportDir);
            }
        }

        /// <summary>
        /// Builds one DocumentEditing report for a document card from the first subscription that
        /// matches the document, participant and owner organization.
        /// </summary>
        public static List<string> CreateEditing(long isn, Editing editing, long participantIsn, string ownerDue)
        {
            var subResult = new List<string>();

            // A card or matching subscription that can't be found returns an empty list without
            // opening a transaction.
            var doc = new DOC_RC_Ref(isn).Entity;
            if (doc == null)
            {
                return subResult;
            }

            var outDir = Path.Combine(SevConfigHelper.GetDirectory(), "Out");
            var query = new Query<SEV_SUBSCRIBE_Entity>();
            query.SetCriterion(q => q.ISN_DOC, isn);
            // KIND_DOC "1|2|3" is the same criterion CreateReport uses when it searches for
            // document subscriptions.
            query.SetCriterion(q => q.KIND_DOC, "1|2|3");
            // доклады только от конкретного участника
            query.SetCriterion(q => q.PARTICIPANT_ISN, participantIsn);
            // доклады только в конкретной НСИ
            query.SetCriterion(q => q.DUE_OWNER_ORGANIZ, ownerDue);

            var subscribe = EntityHelper.Search(query).FirstOrDefault(); // используем только первую запись, чтобы создать ДЛ
            if (subscribe == null)
            {
                return subResult;
            }

            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                var reportDir = Path.Combine(outDir, FolderNameHelper.GetFolderName(doc));
                Directory.CreateDirectory(reportDir);

                // владелец
                var owner = new ORGANIZ_CL_Ref(subscribe.DUE_OWNER_ORGANIZ).Entity;
                // An absent owner, participant, department or rule throws out of the outer try,
                // which rolls back and rethrows to the caller rather than logging and continuing
                // as CreateReport does.
                if (owner == null)
                {
                    throw AppTrace.Err("Отсутствует владелец");
                }

                // участник
                var participant = new SEV_PARTICIPANT_Ref(subscribe.PARTICIPANT_ISN).Entity;
                if (participant == null)
                {
                    throw AppTrace.Err("Отсутствует участник СЭВ");
                }

                var subscriptions = SubscribeToSubscriptions(subscribe);

                var reportHeaderParms = CreateHeaderParams(subscribe);

                // правило отправки
                var ownerDepartment = owner.DUE.GetDepartmentLinkFromOrganization();
                if (ownerDepartment == null)
                {
                    throw AppTrace.Err("Отсутствует подразделение владельца");
                }

                var rule = RuleHelper.Rule((SEV_PARTICIPANT_Ref)participant.Ref, doc.DOCGROUP_Ref, ownerDepartment, (long)SevOutService.ServiceType.SendReport);
                if (rule == null)
                {
                    throw AppTrace.Err("Отсутствует правило отправки докладов");
                }

                var sendRule = XmlSerializationHelper.DeserializeFromXml<SendReportRule>(rule.SCRIPT_CONFIG);

                var reportKinds = BuildSubscriptionsArray(subscriptions, sendRule.NotificationConfig);

                // строим отчет
                try
                {
                    // Errors while building or saving are logged and the folder deleted; the
                    // transaction then still commits and the returned list stays empty.
                    var reportBuilder = new DocumentReportBuilder(owner, participant);

                    reportBuilder.BuildHeader(reportHeaderParms, DocumentMessageType.DocumentEditing);

                    // The registration notice takes the card's INS_DATE and the ID returned by
                    // ExportBuilder.Export for this card, and the caller's editing notice is
                    // attached beside it.
                    reportBuilder.Passport.Notification.Registration = new Registration()
                    {
                        SystemDate = doc.INS_DATE,
                        DocumentID = reportBuilder.ExportBuilder.Export(doc, false)
                    };
                    reportBuilder.Passport.Notification.Editing = editing;

                    reportBuilder.RemoveAllLID();

                    reportBuilder.Save(reportDir);
                    subResult.Add(reportDir);
                }
                catch (Exception ex)
                {
                    AppTrace.Err(ex.Message);
                    Directory.Delete(reportDir, true);
                }

                head.Commit();
            }
            catch
            {
                head.Rollback();
                throw;
            }

            return subResult;
        }

        /// <summary>
        /// Lists, in fixed order, labels for kinds both subscription and rule include: Reception,
        /// Registration, Forwarding, Redirection, Consideration, Report, Answer. Forwarding and
        /// Consideration count unless the rule sets None. Subscribed to reception and registration
        /// with only registration in the rule gives one label, Зарегистрирован.
        /// </summary>
        public static string[] BuildSubscriptionsArray(Subscriptions subsrc, NotificationConfig rule)
        {
            var result = new List<string>();

            if (subsrc.Reception.Include && rule.Reception.Include)
            {
                result.Add("Принят");
            }
            if (subsrc.Registration.Include && rule.Registration.Include)
            {
                result.Add("Зарегистрирован");
            }
            if (subsrc.Forwarding.Include && rule.Forwarding.Include != ForwardingInclude.None)
            {
                result.Add("Переадресован");
            }
            if (subsrc.Redirection.Include && rule.Redirection.Include)
            {
                result.Add("Направлен");
            }
            if (subsrc.Consideration.Include && rule.Consideration.Include != ConsiderationInclude.None)
            {
                result.Add("Рассмотрен");
            }
            if (subsrc.Report.Include && rule.Report.Include)
            {
                result.Add("Отчет исполнителя");
            }
            if (subsrc.Answer.Include && rule.Answer.Include)
            {
                result.Add("Ответ");
            }

            return result.ToArray();
        }
        #endregion
        #endregion

        #region Доклады по проекту

        #region Ответы ДЛ

        /// <summary>
        /// Project counterpart of ReceiveReport: reads msgDir/Report.xml, applies it to the project
        /// card in hlpr and commits. Exceptions are rolled back and rethrown unchanged, and a
        /// warning after commit becomes SevLogicException with code -1.
        /// </summary>
        public static void ReceiveProjectReport(PRJ_RC_Helper hlpr, string msgDir, string scriptConfig, string dueOwner)
        {
            var xmlFilename = Path.Combine(msgDir, "Report.xml");

            var receiveRule = XmlSerializationHelper.DeserializeFromXml<ReceiveProjectReportRule>(scriptConfig);
            var department = dueOwner.GetDepartmentLinkFromOrganization();

            string warningMessage = null;
            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                var fillHelper = new ProjectReportFillHelper(hlpr, XmlSerializationHelper.DeserializeFromFile<ReportInfo>(xmlFilename, SevSerializer.ReportInfoSerializer),
                    receiveRule.ScriptConfig, msgDir, department);

                // Order: find the initial document, find the sender, then, only when
                // LoadSEV_REPORT returns true, mark the project card and clear the previous
                // report; SaveChanges runs in all cases.
                fillHelper.FindInitialDoc();

                fillHelper.FindSender();
                if (fillHelper.LoadSEV_REPORT())
                {
                    fillHelper.MarkPrjRc();
                    fillHelper.ClearPreviosReport();
                }

                fillHelper.SaveChanges();

                head.Commit();

                warningMessage = fillHelper.Warning;
            }
            catch
            {
                head.Rollback();
                throw;
            }

            if (!string.IsNullOrEmpty(warningMessage))
            {
                AppTrace.Warn(warningMessage);
                throw new SevLogicException(warningMessage, -1);
            }
        }

        #endregion

        #region доклады из проекта в СЭВ

        /// <summary>
        /// Project version of CreateReport: one report per subscription with KIND_DOC "7", built by
        /// ProjectReportBuilder under the SendProjectReport rule, hashed the same way and kept only
        /// when the hash changed. subscribes has no default, but null still triggers the search.
        /// </summary>
        public static List<string> CreateProjectReport(long isn, string outDirectory, List<SEV_SUBSCRIBE_Entity> subscribes)
        {
            var subResult = new List<string>();

            // A project card that can't be loaded returns the empty list before any transaction
            // opens.
            var prj = EntityHelper.Load<PRJ_RC_Entity>(new PRJ_RC_Ref(isn), LoadOptions.Reload);
            if (prj == null)
            {
                return subResult;
            }
            if (subscribes == null)
            {
                var query = new Query<SEV_SUBSCRIBE_Entity>();
                query.SetCriterion(q => q.ISN_DOC, isn);
                query.SetCriterion(q => q.KIND_DOC, "7");
                subscribes = EntityHelper.Search(query);
            }

            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                foreach (var subscribe in subscribes)
                {
                    var reportDir = Path.Combine(outDirectory, FolderNameHelper.GetFolderName(prj));
                    try
                    {
                        Directory.CreateDirectory(reportDir);

                        // владелец
                        var owner = new ORGANIZ_CL_Ref(subscribe.DUE_OWNER_ORGANIZ).Entity;
                        if (owner == null)
                        {
                            throw AppTrace.Err("Отсутствует владелец");
                        }

                        // участник
                        var participant = new SEV_PARTICIPANT_Ref(subscribe.PARTICIPANT_ISN).Entity;
                        if (participant == null)
                        {
                            throw AppTrace.Err("Отсутствует участник СЭВ");
                        }

                        var subscriptions = SubscribeToSubscriptions(subscribe);
                        // VISA_SIGN_UIDS is split like TASKS_UIDS: comma-separated, null treated
                        // as empty, empty entries dropped.
                        var visaSignUIDs = (subscribe.VISA_SIGN_UIDS ?? string.Empty).Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                            .ToList();

                        var reportHeaderParms = CreateHeaderParams(subscribe);

                        // правило отправки
                        var ownerDepartment = owner.DUE.GetDepartmentLinkFromOrganization();
                        if (ownerDepartment == null)
                        {
                            throw AppTrace.Err("Отсутствует подразделение владельца");
                        }

                        // строим отчет
                        var rule = RuleHelper.Rule((SEV_PARTICIPANT_Ref)participant.Ref, prj.DOCGROUP_Ref, ownerDepartment, (long)SevOutService.ServiceType.SendProjectReport);
                        if (rule == null)
                        {
                            throw AppTrace.Err("Отсутствует правило отправки докладов");
                        }

                        var sendRule = XmlSerializationHelper.DeserializeFromXml<SendProjectReportRule>(rule.SCRIPT_CONFIG);
                        var reportBuilder = new ProjectReportBuilder(owner, participant);
                        // HasSubscriptions also receives the project card, and here the
                        // notification is built before the header, the reverse of the document
                        // path.
                        if (!reportBuilder.HasSubscriptions(prj, sendRule, subscriptions))
                        {
                            throw AppTrace.Err("Отсутствуют подписки");
                        }

                        reportBuilder.CheckIODOrganization(prj);
                        reportBuilder.BuildNotification(prj, sendRule, subscriptions, visaSignUIDs);

                        reportBuilder.BuildHeader(reportHeaderParms, DocumentMessageType.Report);

                        if (AssociationHelper.Load(prj.Ref) != null)
                        {
                            reportBuilder.CreateRequiredUID();
                        }

                        // After extra info is removed per rule, files are exported into the
                        // folder, CreateExpansion runs for the card, and RemoveAllLID comes last
                        // before hashing.
                        reportBuilder.RemoveExtraInfo(prj, sendRule);
                        reportBuilder.ExportFileContents(reportDir);
                        reportBuilder.CreateExpansion(prj);
                        reportBuilder.RemoveAllLID();

                        // проверка на изменения и сохранение
                        var subForEdit = EntityHelper.Reload<SEV_SUBSCRIBE_Entity>(subscribe, LoadOptions.ForEdit);

                        // The round trip again yields a separate copy, so the reductions below
                        // affect only the hash input.
                        var reportStr = XmlSerializationHelper.SerializeToXml(reportBuilder.Passport, Encoding.UTF8);
                        var reportInfo = XmlSerializationHelper.DeserializeFromXml<ReportInfo>(reportStr);

                        // Для расчета хэша нужно убрать из xml информацию о выгруженном устройстве. 
                        // Для этого делаем десериализацию без данных о клиенте (Header)
                        // Так же удаляем данные об устройстве (UID, ComputerName, InstallationUID)
                        // Так же некоторые данные о организации
                        reportInfo.Header = null;
                        // Same contact reduction as for document reports; DocumentList must be
                        // non-null.
                        reportInfo.DocumentList.Document?.ForEach(doc =>
                        {
                            doc.File?.ForEach(file =>
                            {
                                file.EDS?.ForEach(eds =>
                                {
                                    RemoveOrgFromContact(eds?.EDSContact?.Contact);
                                });
                            });
                            doc.Author?.ForEach(author =>
                            {
                                RemoveOrgFromContact(author.Contact);
                            });
                            doc.Visa?.ForEach(visa =>
                            {
                                RemoveOrgFromContact(visa.Contact);
                            });
                            doc.Addressee?.ForEach(addressee =>
                            {
                                RemoveOrgFromContact(addressee.Contact);
                            });
                            doc.Writer?.ForEach(writer =>
                            {
                                RemoveOrgFromContact(writer.Contact);
                            });
                            doc.Approval?.ForEach(approval =>
                            {
                                RemoveOrgFromContact(approval.Contact);
                                approval.File?.ForEach(file =>
                                {
                                    file.EDS?.ForEach(eds =>
                                    {
                                        RemoveOrgFromContact(eds.EDSContact?.Contact);
                                    });
                                });
                                RemoveOrgFromContact(approval.ParentContact);
                            });
                        });

                        // Each task must have Author and Control here as well; a missing one sends
                        // the subscription to the catch.
                        reportInfo.TaskList?.Task?.ForEach(task =>
                        {
                            RemoveOrgFromContact(task.Author.Contact);
                            RemoveOrgFromContact(task.Control.Contact);
                            task.File?.ForEach(file =>
                            {
                                file.EDS?.ForEach(eds =>
                                {
                                    RemoveOrgFromContact(eds?.EDSContact?.Contact);
                                });
                            });
                            task.Executor?.ForEach(executer =>
                            {
                                RemoveOrgFromContact(executer.Contact);
                                executer.File?.ForEach(file =>
                                {
                                    file.EDS?.ForEach(eds =>
                                    {
                                        RemoveOrgFromContact(eds?.EDSContact?.Contact);
                                    });
                                });
                            });
                        });

                        // Notification lists are reduced as in CreateReport; null lists are
                        // skipped.
                        reportInfo.Notification?.Forwarding?.ForEach(forwarding =>
                        {
                            RemoveOrgFromContact(forwarding.Contact);
                        });

                        reportInfo.Notification?.Redirection?.ForEach(redirection =>
                        {
                            RemoveOrgFromContact(redirection.Contact);
                        });

                        reportInfo.Notification?.Direction?.ForEach(direction =>
                        {
                            RemoveOrgFromContact(direction.Contact);
                        });

                        reportInfo.Notification?.AddresseeRegNotification?.ForEach(addresseeRegNotification =>
                        {
                            RemoveOrgFromContact(addresseeRegNotification.Contact);
                        });

                        reportStr = XmlSerializationHelper.SerializeToXml(reportInfo);

                        // Для контроля изменения надо рассчитать контрольную сумму 
                        using var hash = SHA256.Create();
                        // The hash is stored in the same 64-character lowercase hex form
                        // CreateReport uses.
                        var hashValue = hash.ComputeHash(Encoding.Unicode.GetBytes(reportStr));
                        var strValue = BitConverter.ToString(hashValue).Replace("-", string.Empty).ToLower();

                        // A different or null stored hash writes the report and stores the new
                        // value; an equal one deletes the folder.
                        if (subscribe.HASH != strValue)
                        {
                            // Отчет обновили - записываем
                            reportBuilder.Save(reportDir);

                            subForEdit.HASH = strValue;
                            var changes = new Changes();
                            changes.Put(subForEdit);
                            changes.Save();

                            subResult.Add(reportDir);
                        }
                        else
                        {
                            Directory.Delete(reportDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged in full and only this subscription's folder is
                        // removed; the loop and the transaction continue.
                        AppTrace.Err(ex.ToString());
                        Directory.Delete(reportDir, true);
                    }
                }

                head.Commit();
            }
            catch
            {
                head.Rollback();
                throw;
            }

            return subResult;
        }

        #endregion

        #region Выпуск проекта к визированию

        /// <summary>
        /// Project overload: labels are filtered with ProjectNotificationConfig, so only Принят and
        /// Зарегистрирован can appear, the date is PRJ_DATE, and CreateProjectEditing makes the
        /// folders before their envelopes are written.
        /// </summary>
        public static void CreateUpdateReport(PRJ_RC_Entity prj, DocumentInfo documentInfo,
            ORGANIZ_CL_Ref ownerRef, SEV_PARTICIPANT_Ref participantRef, ProjectNotificationConfig config)
        {
            var subscriptions = BuildSubscriptionsArray(documentInfo.Subscriptions, config);
            var editing = BuildEditing(prj.FREE_NUM, prj.PRJ_DATE, documentInfo, subscriptions);

            var reportDirs = CreateProjectEditing(prj.ISN_PRJ, editing, participantRef.ISN_LCLASSIF, ownerRef.DUE);
            foreach (var reportDir in reportDirs)
            {
                CreateEnvelopeToReportDirectory(reportDir);
            }
        }

        /// <summary>
        /// Создает уведомление о регистрации и о выпуске проекта к визированию
        /// </summary>
        /// <returns></returns>
        public static List<string> CreateProjectEditing(long isn, Editing editing, long participantIsn, string ownerDue)
        {
            var subResult = new List<string>();

            // A project card or matching subscription that can't be found returns an empty list
            // with no transaction opened.
            var prj = new PRJ_RC_Ref(isn).Entity;
            if (prj == null)
            {
                return subResult;
            }

            var outDir = Path.Combine(SevConfigHelper.GetDirectory(), "Out");
            var query = new Query<SEV_SUBSCRIBE_Entity>();
            query.SetCriterion(q => q.ISN_DOC, isn);
            // KIND_DOC "7" is the same criterion CreateProjectReport uses for project
            // subscriptions.
            query.SetCriterion(q => q.KIND_DOC, "7");
            // доклады только от конкретного участника
            query.SetCriterion(q => q.PARTICIPANT_ISN, participantIsn);
            // доклады только в конкретной НСИ
            query.SetCriterion(q => q.DUE_OWNER_ORGANIZ, ownerDue);

            var subscribe = EntityHelper.Search(query).FirstOrDefault(); // используем только первую запись, чтобы создать ДЛ
            if (subscribe == null)
            {
                return subResult;
            }

            var head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                var reportDir = Path.Combine(outDir, FolderNameHelper.GetFolderName(prj));
                Directory.CreateDirectory(reportDir);

                // владелец
                var owner = new ORGANIZ_CL_Ref(subscribe.DUE_OWNER_ORGANIZ).Entity;
                // An absent owner, participant, department or rule rolls back and rethrows to the
                // caller.
                if (owner == null)
                {
                    throw AppTrace.Err("Отсутствует владелец");
                }

                // участник
                var participant = new SEV_PARTICIPANT_Ref(subscribe.PARTICIPANT_ISN).Entity;
                if (participant == null)
                {
                    throw AppTrace.Err("Отсутствует участник СЭВ");
                }

                var subscriptions = SubscribeToSubscriptions(subscribe);

                var reportHeaderParms = CreateHeaderParams(subscribe);

                var ownerDepartment = owner.DUE.GetDepartmentLinkFromOrganization();
                if (ownerDepartment == null)
                {
                    throw AppTrace.Err("Отсутствует подразделение владельца");
                }

                var rule = RuleHelper.Rule((SEV_PARTICIPANT_Ref)participant.Ref, prj.DOCGROUP_Ref, ownerDepartment, (long)SevOutService.ServiceType.SendProjectReport);
                if (rule == null)
                {
                    throw AppTrace.Err("Отсутствует правило отправки докладов");
                }

                var sendRule = XmlSerializationHelper.DeserializeFromXml<SendProjectReportRule>(rule.SCRIPT_CONFIG);
                var reportKinds = BuildSubscriptionsArray(subscriptions, sendRule.NotificationConfig);

                // строим отчет
                try
                {
                    // Build and save errors are logged and the folder deleted, while the
                    // transaction still commits with an empty result.
                    var reportBuilder = new ProjectReportBuilder(owner, participant);

                    // Project notices use message type Editing where the document path uses
                    // DocumentEditing.
                    reportBuilder.BuildHeader(reportHeaderParms, DocumentMessageType.Editing);

                    // Registration takes the project's INS_DATE and the ID returned by exporting
                    // the project card.
                    reportBuilder.Passport.Notification.Registration = new Registration()
                    {
                        SystemDate = prj.INS_DATE,
                        DocumentID = reportBuilder.ExportBuilder.Export(prj, false)
                    };
                    reportBuilder.Passport.Notification.Editing = editing;

                    reportBuilder.RemoveAllLID();
                    reportBuilder.Save(reportDir);
                    subResult.Add(reportDir);
                }
                catch (Exception ex)
                {
                    AppTrace.Err(ex.Message);
                    Directory.Delete(reportDir, true);
                }

                head.Commit();
            }
            catch
            {
                head.Rollback();
                throw;
            }

            return subResult;
        }

        /// <summary>
        /// Only Reception and Registration are checked, each needing both the subscription flag and
        /// the rule flag; with neither, the result is an empty array.
        /// </summary>
        public static string[] BuildSubscriptionsArray(Subscriptions subsrc, ProjectNotificationConfig rule)
        {
            var result = new List<string>();

            if (subsrc.Reception.Include && rule.Reception.Include)
            {
                result.Add("Принят");
            }
            if (subsrc.Registration.Include && rule.Registration.Include)
            {
                result.Add("Зарегистрирован");
            }

            return result.ToArray();
        }

        #endregion

        #endregion
    }
}
