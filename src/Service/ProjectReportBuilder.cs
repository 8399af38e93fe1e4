/*
 * Builds a report package (an XSD.ReportInfo passport) about a project for one exchange
 * participant. The notification is filled only where both the participant's subscriptions and the
 * rule settings allow it, and the files, signatures and approvals on the project are then trimmed
 * before the package is written. The constructor binds the base-class sections (Header,
 * DocumentList, TaskList, Notification) to the parts of the passport, so filling those sections
 * fills the package. BuildNotification stores the sign and visa sets in _signs and _visas, and
 * RemoveExtraInfo reads them later to decide which signatures may stay. Save writes the XML and
 * ExportFileContents writes the file bodies.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.Sev.Extensions;
using Briraria.Delo.Utils;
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
    using XSD = Briraria.Delo.XSD;

    /// <summary>
    /// Класс, формирующий XML-пакет из вложенного в проект отчёта
    /// </summary>
    class ProjectReportBuilder : PassportBuilder<XSD.ReportInfo>
    {
        /// <summary>
        /// The owner is passed to the ExportBuilder as the sending organization. Its DUE scopes the
        /// subscription lookups in AddresseeRegistration.
        /// </summary>
        private ORGANIZ_CL_Entity _owner; // Учреждение, в котором создается пакет.
        /// <summary>
        /// The participant's organization becomes the header recipient and is the item searched for
        /// in the IOD list. Its ISN_LCLASSIF keys subscriptions.
        /// </summary>
        private SEV_PARTICIPANT_Entity _participant; // Участник обмена

        /// <summary>
        /// The sign and visa approvals that the rule lets through, set by LoadPossibleApproval.
        /// Each is null when no matching visa/sign row has a REP_DATE.
        /// </summary>
        private IEnumerable<XSD.Approval> _signs;
        private IEnumerable<XSD.Approval> _visas;

        // Является ли участник обмена ЮИО МЭДО
        private string _ParticipantIsIODOrganization;

        // Является ли участник обмена ЮИО МЭДО
        private bool ParticipantIsIODOrganization
        {
            // The answer is cached as the string "1" or "0". An empty string means it has not been
            // loaded yet, so the query runs at most once per builder.
            get
            {
                // Грузим только 1 раз
                if (string.IsNullOrEmpty(this._ParticipantIsIODOrganization))
                {
                    // Looks for a user list named IOD_ORG, with the fixed kind, classifier and
                    // owner criteria shown, that contains the participant's organization node.
                    var userListsQuery = new Query<USER_LISTS_Entity>(LoadMode.WithSqlCriteria);
                    userListsQuery.SetCriterion(ul => ul.NAME, "IOD_ORG");
                    userListsQuery.SetCriterion(ul => ul.LIST_KIND, 1);
                    userListsQuery.SetCriterion(ul => ul.CLASSIF_ID, USER_LISTS_Helper.ClassifId("ORGANIZ_CL"));
                    userListsQuery.SetCriterion(ul => ul.ISN_LCLASSIF, -99L);
                    userListsQuery.SA.Criteria.Add("LIST_ITEMS.REF_ISN", this._participant.ORGANIZ_Ref.Entity.ISN_NODE.ToString());
                    EntityHelper.Search(userListsQuery);
                    // Only the record count matters here. Any hit marks the participant as an IOD
                    // organization.
                    this._ParticipantIsIODOrganization = userListsQuery.SA.TotalRecords == 0 ? "0" : "1";
                }
                return this._ParticipantIsIODOrganization != "0";
            }
        }

        /// <summary>
        /// Конструктор для формирования пакета.
        /// </summary>
        internal ProjectReportBuilder(ORGANIZ_CL_Entity owner, SEV_PARTICIPANT_Entity participant)
        {
            // The constructor keeps its arguments as they are. Nothing is loaded until a build
            // method is called.
            _owner = owner;
            _participant = participant;
            Passport = new XSD.ReportInfo();
            // The export builder appends exported documents, files and approvals directly into
            // Passport, with Report.xml as the resource name.
            ExportBuilder = new ExportBuilder(Passport, "Report.xml", 8);
            ExportBuilder.OwnerOrganiz = _owner;
            ExportBuilder.CheckLinkedOrganiz = true;
            ExportBuilder.AccessibleToWho = null;

            // These base-class members refer to the same lists and objects as Passport, so a
            // change made through either one is seen by both.
            Header = Passport.Header;
            DocumentList = Passport.DocumentList.Document;
            TaskList = Passport.TaskList.Task;
            Notification = Passport.Notification;
        }

        /// <summary>
        /// Метод формирует уведомление 
        /// </summary>
        /// <param name="document">Проект, для которого формируется уведомление</param>
        /// <param name="rule">Настройки правила</param>
        /// <param name="subscriptions">Подписки</param>
        /// <param name="visasigns">Визы и подписи от соответственного учреждения по собыитю «Создано описание»</param>
        internal void BuildNotification(PRJ_RC_Entity document, SendProjectReportRule rule, XSD.Subscriptions subscriptions, List<string> visasigns)
        {
            // Each section needs two things: the participant's subscription flag and the rule's
            // setting. HasSubscriptions checks the same conditions to decide whether a package is
            // worth building.
            if (subscriptions.Registration.Include && rule.NotificationConfig.Registration.Include)
            {
                Registration(document);
            }
            if (subscriptions.SignDirection.Include && rule.NotificationConfig.SignDirection.Include != VisaSignInclude.None)
            {
                // Both direction calls add entries to the same Direction list. When both are
                // enabled, the sign entries come before the visa entries.
                Direction(document, rule.NotificationConfig.SignDirection.Include, (int)XSD.ApprovalKind.Sign, visasigns);
            }
            if (subscriptions.VisaDirection.Include && rule.NotificationConfig.VisaDirection.Include != VisaSignInclude.None)
            {
                Direction(document, rule.NotificationConfig.VisaDirection.Include, (int)XSD.ApprovalKind.Visa, visasigns);
            }

            // This runs on every call, whatever the subscriptions are, because RemoveExtraInfo
            // relies on _signs and _visas to filter signatures on files.
            LoadPossibleApproval(document, rule, visasigns);
            if (subscriptions.SignInformation.Include && rule.NotificationConfig.Sign.Include != VisaSignInclude.None)
            {
                // The first SignInformation call exports the project and clears its approvals. The
                // visa call after it only adds to that same document.
                SignInformation(document, rule.NotificationConfig.Sign.Include, (int)XSD.ApprovalKind.Sign, visasigns);
            }
            if (subscriptions.VisaInformation.Include && rule.NotificationConfig.Visa.Include != VisaSignInclude.None)
            {
                SignInformation(document, rule.NotificationConfig.Visa.Include, (int)XSD.ApprovalKind.Visa, visasigns);
            }

            if (subscriptions.ProjectRegistrationSubscription.Include && rule.NotificationConfig.ProjectRegistration.Include)
            {
                // The project's own stage check (stage 9) is made inside ProjectRegistration.
                ProjectRegistration(document, rule.NotificationConfig.ProjectRegistration.File.Include);
            }

            // This section has no matching rule setting. A subscription alone triggers it.
            if (subscriptions.AddresseeRegSubscription.Include)
            {
                AddresseeRegistration(document);
            }

            // Files are attached only after approvals are collected, whenever the project's own
            // document was exported (by the registration or the sign information).
            if (Passport.DocumentList.Document.Any(d => d.DocumentID == document.ISN_PRJ.ToString()))
            {
                // Runs last so it can rebuild the file list of the project document after all the
                // earlier exports have filled it.
                Files(document);
            }
        }

        /// <summary>
        /// Создание заголовка для пакета.
        /// </summary>
        public void BuildHeader(ReportHeaderParms parms, XSD.DocumentMessageType messageType)
        {
            // Each call produces a new MessageID and takes the local time, so building a header
            // twice gives two different messages.
            Passport.Header.MessageID = Guid.NewGuid().ToString();
            Passport.Header.Version = "1.0";
            Passport.Header.Time = DateTime.Now;
            Passport.Header.MessageType = messageType;
            Passport.Header.ReturnID = parms.RETURN_ID;
            // ReturnID and the recipient EDMS details are copied from the stored subscription
            // parameters. The recipient contact is built from the participant's organization.
            Passport.Header.ResourceID = 0;
            Passport.Header.Sender = ExportBuilder.CreateSender();
            Passport.Header.Recipient = new XSD.Recipient
            {
                Contact = new List<XSD.Contact>() { ExportBuilder.CreateContact(_participant.ORGANIZ_Ref, null, null) },
                EDMS = new XSD.EDMS { Version = parms.EDMS_VERSION, Name = parms.EDMS_NAME, UID = parms.EDMS_UID }
            };
            // InitialDoc identifies the document this report answers, taken entirely from parms.
            Passport.Notification.InitialDoc = new XSD.InitialDoc
            {
                UID = parms.DOC_UID,
                VersionUID = parms.DOC_VERSION_UID,
                Number = parms.DOC_NUMBER,
                Date = parms.DOC_DATE,
                Group = new XSD.Group { Name = parms.DOC_GROUP, UID = parms.DOC_GROUP_UID }
            };
        }

        /// <summary>
        /// Writes the body of every file resource the export builder collected into msgDirectory
        /// under its resource name.
        /// </summary>
        public void ExportFileContents(string msgDirectory)
        {
            ExportBuilder.ExportFileContents((resourceName, isn, isRefFile) =>
            {
                var path = Path.Combine(msgDirectory, resourceName);
                // Reference files are streamed from file storage. Any other resource is treated as
                // signature data and read as raw bytes.
                if (isRefFile)
                {
                    // A missing REF_FILE only logs a warning, and no file is written for that
                    // resource.
                    var refFileRef = new REF_FILE_Ref(isn);
                    var refFile = EntityHelper.Load<REF_FILE_Entity>(refFileRef);
                    if (refFile != null)
                    {
                        // FileMode.CreateNew throws if the target already exists, so msgDirectory
                        // has to be free of these names.
                        using (var file = File.Open(path, FileMode.CreateNew))
                            RefFileHelper.OpenFile(refFileRef, file);
                    }
                    else
                        AppTrace.Warn("REF_FILE isn={0} не найден", isn);
                }
                else
                {
                    // GET_EDS_DATA is called with the resource isn and its scalar result is cast
                    // to byte[]. Any other result type throws here.
                    var fileData = WorkContext.Current.Head.FetchScalar("GET_EDS_DATA", isn);
                    File.WriteAllBytes(path, (byte[])fileData);
                }
            });
        }

        /// <summary>
        /// Lets every registered IExpansionExtension add its own data to the passport for this
        /// project.
        /// </summary>
        public void CreateExpansion(PRJ_RC_Entity project)
        {
            var expansionExtensions = Briraria.Delo96.Api.Extensions.ExtensionManager.Instance.Get<IExpansionExtension>();
            foreach (var exp in expansionExtensions)
            {
                exp.FillPassport(Passport, project);
            }
        }

        #region Вспомогательные методы Notification
        /// <summary>
        /// Добавляет к выходной секции <see cref="Notification"/> 
        /// модель уведомления о регистрации проекта
        /// </summary>
        /// <param name="project"></param>
        private void ProjectRegistration(PRJ_RC_Entity project, bool fileInclude)
        {
            // Only projects at stage 9 report a registration card. At any other stage nothing is
            // added.
            if (project.PRJ_STAGE != 9)
            {
                return;
            }
            // Selects link types with LINK_TYPE 3 and LINK_DIR 1. A project link counts when its
            // ISN_CLLINK equals one of their ISN_PARE_LINK values and it points to a document.
            var linkTypesQuery = new Query<LINK_CL_Entity>();
            linkTypesQuery.SetCriterion(l => l.LINK_TYPE, 3);
            linkTypesQuery.SetCriterion(l => l.LINK_DIR, 1);
            var linkTypes = EntityHelper.Search(linkTypesQuery);
            // If several cards are linked, the newest one by INS_DATE wins. For example, links
            // inserted on two different days give the card from the later day.
            var cardLink = project.REF_LINK_List
                                  .Where(rl => linkTypes.Any(lt => lt.ISN_PARE_LINK == rl.ISN_CLLINK) && rl.LINKED_DOC_Ref != null)
                                  .OrderByDescending(rl => rl.INS_DATE)
                                  .FirstOrDefault();
            if (cardLink == null)
            {
                return;
            }

            var card = cardLink.LINKED_DOC_Ref.Entity; // Карточка регистрации проекта
            // Export adds the card to DocumentList and returns its DocumentID, which is then used
            // to find the exported entry.
            var documentId = this.ExportBuilder.Export(card); // ISN_DOC регистрационной карточки
            var document = Passport.DocumentList.Document.FirstOrDefault(d => d.DocumentID == documentId);

            Passport.Notification.ProjectRegistrationNotification = new XSD.Registration { DocumentID = documentId };
            // Only card files with SEND_ENABLED 1 are attached. They are added to whatever files
            // the export already put on the card document.
            if (fileInclude)
            {
                foreach (var refFile in card.REF_FILE_List.Where(f => f.SEND_ENABLED.GetValueOrDefault() == 1))
                {
                    var file = ExportBuilder.CreateFile(refFile);
                    document.File.Add(file);
                }
            }
        }

        /// <summary>
        /// Создает для документа подписку на регистрацию получателем отсылаемого уведомления
        /// </summary>
        /// <param name="project"></param>
        private void AddresseeRegistration(PRJ_RC_Entity project)
        {
            // Uses the same stage check and card lookup as ProjectRegistration, so both sections
            // refer to the same latest registration card.
            if (project.PRJ_STAGE != 9)
            {
                return;
            }
            var linkTypesQuery = new Query<LINK_CL_Entity>();
            linkTypesQuery.SetCriterion(l => l.LINK_TYPE, 3);
            linkTypesQuery.SetCriterion(l => l.LINK_DIR, 1);
            var linkTypes = EntityHelper.Search(linkTypesQuery);
            var cardLink = project.REF_LINK_List
                                  .Where(rl => linkTypes.Any(lt => lt.ISN_PARE_LINK == rl.ISN_CLLINK) && rl.LINKED_DOC_Ref != null)
                                  .OrderByDescending(rl => rl.INS_DATE)
                                  .FirstOrDefault();
            if (cardLink == null)
            {
                return;
            }

            var card = cardLink.LINKED_DOC_Ref.Entity; // Карточка регистрации проекта
            // If the participant is already subscribed to this card under this owner, nothing more
            // is created. Repeated reports therefore do not add duplicate rows.
            var subscriptionsQuery = new Query<SEV_SUBSCRIBE_Entity>();
            subscriptionsQuery.SetCriterion(s => s.ISN_DOC, card.ISN_DOC);
            subscriptionsQuery.SetCriterion(s => s.KIND_DOC, (int)card.KIND_DOC);
            subscriptionsQuery.SetCriterion(s => s.DUE_OWNER_ORGANIZ, _owner.DUE);
            subscriptionsQuery.SetCriterion(s => s.PARTICIPANT_ISN, _participant.ISN_LCLASSIF);
            var subscriptions = EntityHelper.Search(subscriptionsQuery);
            if (subscriptions.Any())
            {
                return;
            }
            // The project's own subscription (KIND_DOC 7) supplies the return ID and the EDMS
            // details that the new card subscription inherits.
            var subscriptionQuery = new Query<SEV_SUBSCRIBE_Entity>();
            subscriptionQuery.SetCriterion(q => q.ISN_DOC, project.ISN_PRJ);
            subscriptionQuery.SetCriterion(q => q.KIND_DOC, "7");
            subscriptionQuery.SetCriterion(q => q.PARTICIPANT_ISN, _participant.ISN_LCLASSIF);
            subscriptionQuery.SetCriterion(q => q.DUE_OWNER_ORGANIZ, _owner.DUE);
            var subscription = EntityHelper.Search(subscriptionQuery).FirstOrDefault();
            // Создаем подписку на регистрацию для getRefFileOrSignedDocument
            // UID и коды были созданы при входящей регистрации
            Changes changes = new Changes();
            var newSubscribe = EntityUpdateHelper.CreateEmpty<SEV_SUBSCRIBE_Entity>();
            newSubscribe.ISN_SUBSCRIBE = changes.CreateISN("SEQ_CLASSIF");
            newSubscribe.ISN_DOC = card.ISN_DOC;
            newSubscribe.KIND_DOC = (int)card.KIND_DOC;
            newSubscribe.DUE_OWNER_ORGANIZ = _owner.DUE;
            newSubscribe.PARTICIPANT_ISN = _participant.ISN_LCLASSIF;
            newSubscribe.RETURN_ID = subscription.RETURN_ID;
            newSubscribe.EDMS_NAME = subscription.EDMS_NAME;
            newSubscribe.EDMS_VERSION = subscription.EDMS_VERSION;
            newSubscribe.EDMS_UID = subscription.EDMS_UID;
            // The document and document-group UIDs are looked up or created now, so the card has
            // stable identifiers in later exchanges.
            newSubscribe.DOC_UID = GetOrCreateDocUID<DOC_RC_Entity>(card.ISN_DOC.ToString());
            newSubscribe.DOC_NUMBER = card.FREE_NUM;
            newSubscribe.DOC_DATE = card.DOC_DATE;
            newSubscribe.DOC_GROUP = card.DOCGROUP_Ref.Entity.CLASSIF_NAME;
            newSubscribe.DOC_GROUP_UID = GetOrCreateUID<DOCGROUP_CL_Entity>(card.DUE_DOCGROUP);
            // The SUBSCRIPTIONS flag string is stored exactly as written here.
            newSubscribe.SUBSCRIPTIONS = "0000000000001";
            changes.Put(newSubscribe);
            changes.Save();
        }

        /// <summary>
        /// Создание файлов в уведомлении.
        /// </summary>
        /// <param name="project">Проект.</param>
        private void Files(PRJ_RC_Entity project)
        {
            // Single needs exactly one exported document with the project's ISN. BuildNotification
            // calls this only after checking that such a document exists.
            var document = Passport.DocumentList.Document.Single(d => d.DocumentID == project.ISN_PRJ.ToString());
            // The export brings every sendable file with all its signatures; the list below
            // replaces it, so no file goes out twice.
            document.File.Clear();
            // Only files marked sendable with no category get through. Files with a category are
            // left out entirely.
            foreach (var refFile in project.REF_FILE_List.Where(rf => rf.SEND_ENABLED.GetValueOrDefault() == 1
                                                                      && string.IsNullOrEmpty(rf.CATEGORY)))
            { //для этой АПИ можно передавать только основные файлы
                var file = ExportBuilder.CreateFile(refFile);

                // Signatures whose signer DUE_PERSON is empty or does not start with "0." are
                // removed from the file. They are matched by LID against ISN_REF_FILE_EDS.
                foreach (var eds in refFile.REF_FILE_EDS_List)
                {
                    if (string.IsNullOrEmpty(eds.DUE_PERSON) || !eds.DUE_PERSON.StartsWith("0."))
                    {
                        file.EDS.RemoveAll(edsXml => edsXml.LID == eds.ISN_REF_FILE_EDS.ToString());
                    }
                }

                document.File.Add(file);
            }
        }

        /// <summary>
        /// Регистрация проекта.
        /// </summary>
        /// <param name="project">Проект.</param>
        private void Registration(PRJ_RC_Entity project)
        {
            // The export of the project gives the registration its DocumentID. SystemDate is the
            // project's insertion date.
            Passport.Notification.Registration = new XSD.Registration
            {
                SystemDate = project.INS_DATE,
                DocumentID = this.ExportBuilder.Export(project)
            };
            XSD.Document document = DocumentList.Single(d => d.DocumentID == Passport.Notification.Registration.DocumentID);
            // Only the first writer the export builder returns for the project is attached to the
            // document.
            document.Writer.AddRange(ExportBuilder.CreateWriter(project).Take(1));
        }

        /// <summary>
        /// Добавляет в уведомление направления проекта на визирование или подписание
        /// </summary>
        /// <param name="project">Проект, для которого строится уведомление</param>
        /// <param name="include">В какие резолюции попадают визы и подписи
        ///  (только ответственного учреждения по событию “Создано описание проекта”
        ///  либо все визы и подписи по проекту)</param>
        /// <param name="kind">Тип виз и подписей</param>
        /// <param name="visasigns">Визы и подписи ответственного учреждения по событию “Создано описание проекта”</param>
        private void Direction(PRJ_RC_Entity project, VisaSignInclude include, int kind, List<string> visasigns)
        {
            // Directions need a RECEIVE_DATE: the row was sent to the person, whether or not they
            // have answered yet.
            this.Passport.Notification.Direction.AddRange(
                    project.PRJ_VISA_SIGN_List
                           .Where(pvs => pvs.RECEIVE_DATE.HasValue && pvs.KIND == kind && (include == VisaSignInclude.All || IsOwnerVisaSignFromMessage(pvs, visasigns)))
                           .Select(pvs =>
                               new XSD.Direction
                               {
                                   VisaSign = (XSD.ApprovalKind)pvs.KIND,
                                   Date = pvs.RECEIVE_DATE.Value,
                                   Contact = this.ExportBuilder.CreateContact(pvs.PERSON_Ref)
                               }
                           )
            );
        }

        /// <summary>
        /// Создает для документа реквизиты: подписи и визы
        /// </summary>
        /// <param name="project">Внутренний документ</param>
        /// <param name="rule">Настройки правила</param>
        /// <param name="visasigns">Визы и подписи ответственного учреждения</param>
        private void LoadPossibleApproval(PRJ_RC_Entity project, SendProjectReportRule rule, List<string> visasigns)
        {
            // Both sets are built with the rule's information settings (Sign, Visa), not with the
            // direction settings.
            this._signs = this.GetApproval(project, rule.NotificationConfig.Sign.Include, (int)XSD.ApprovalKind.Sign, visasigns);
            this._visas = this.GetApproval(project, rule.NotificationConfig.Visa.Include, (int)XSD.ApprovalKind.Visa, visasigns);
        }

        private IEnumerable<XSD.Approval> GetApproval(PRJ_RC_Entity project, VisaSignInclude include, int kind, List<string> visasigns)
        {
            // Unlike Direction, this needs REP_DATE, so only visas and signs that were actually
            // answered count.
            var visaSigns = project.PRJ_VISA_SIGN_List
                                       .Where(pvs => pvs.REP_DATE.HasValue &&
                                                     pvs.KIND == kind &&
                                                     (include == VisaSignInclude.All || IsOwnerVisaSignFromMessage(pvs, visasigns)));
            if (!visaSigns.Any())
            {
                // Null, not an empty sequence, signals that there is nothing to pass on.
                // RemoveExtraInfo handles this with the ?. operator.
                return null;
            }
            // Keeps only the exported approvals whose LID equals the ISN of a selected row. The
            // join is evaluated lazily, when RemoveExtraInfo enumerates it.
            return this.ExportBuilder.CreateApproval(project).Join(visaSigns, app => app.LID, pvs => pvs.ISN_PRJ_VISA_SIGN.ToString(), (app, pvs) => app);
        }

        /// <summary>
        /// Создает для документа реквизиты: подписи и визы
        /// </summary>
        /// <param name="project">Внутренний документ</param>
        /// <param name="include">При создании реквизитов будут выбраны только визы по выбранной резолюции - Без резолюции или все</param>
        /// <param name="kind">Вид реквизита: подпись или виза</param>
        private void SignInformation(PRJ_RC_Entity project, VisaSignInclude include, int kind, List<string> visasigns)
        {
            // Same filter as GetApproval: answered rows of the requested kind, and either all of
            // them or only those owned by the sender.
            var visaSigns = project.PRJ_VISA_SIGN_List
                                       .Where(pvs => pvs.REP_DATE.HasValue &&
                                                     pvs.KIND == kind &&
                                                     (include == VisaSignInclude.All || IsOwnerVisaSignFromMessage(pvs, visasigns)));
            if (!visaSigns.Any())
            {
                return;
            }
            // The project is exported into SignInformation only once. Its approvals are cleared at
            // that point so that only the joined ones added below remain.
            if (this.Passport.Notification.SignInformation == null)
            {
                this.Passport.Notification.SignInformation = new XSD.SignInformation
                {
                    DocumentID = this.ExportBuilder.Export(project)
                };
                // The export brings every approval of the project; only those the rule lets through go below.
                this.DocumentList.Single(d => d.DocumentID == this.Passport.Notification.SignInformation.DocumentID).Approval.Clear();
            }
            var document = this.DocumentList.Single(d => d.DocumentID == this.Passport.Notification.SignInformation.DocumentID);
            // Approvals are matched to rows by LID against ISN_PRJ_VISA_SIGN. Approvals from the
            // export with no matching row are dropped.
            var approvals = this.ExportBuilder.CreateApproval(project).Join(visaSigns, app => app.LID, pvs => pvs.ISN_PRJ_VISA_SIGN.ToString(), (app, pvs) => app);
            document.Approval.AddRange(approvals);
        }

        /// <summary>
        /// Собственной ли визой является эта виза. 
        /// Иначе говоря, создана ли она в вашем учреждении (Учреждение из сообщения через владельца CADREORGANIZATION на подразделение CARDDEPARTMENT), 
        /// или она пришла как входящая и записалась на другое подразделение из нашего учреждения.
        /// </summary>
        /// <param name="vs"></param>
        /// <returns></returns>
        private bool IsOwnerVisaSignFromMessage(PRJ_VISA_SIGN_Entity vs, List<string> visasigns)
        {
            // A row counts as the owner's only when its person DUE starts with "0.", the
            // department resolves to an organization, and the row's association GLOBAL_ID appears
            // in visasigns.
            if (vs.DUE_PERSON.StartsWith("0.") && ClassifHelper.GetOrganizationLinkFromDepartment(vs.DUE_PERSON) != null)
            {
                var ass = AssociationHelper.Load(vs.Ref);
                return ass != null && visasigns.Any(app => app == ass.GLOBAL_ID);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Trims the built package to what the rule allows to be sent. This runs after
        /// BuildNotification, whose _signs and _visas it reads.
        /// </summary>
        internal void RemoveExtraInfo(PRJ_RC_Entity project, SendProjectReportRule rule)
        {
            var fileOptions = rule.NotificationConfig.FileOptions;

            // Фильтры для файлов, можно ли их отправлять
            var extFilter = new FileExtFilter(fileOptions.Extensions);
            // A MaxLength of 0, or none set, means there is no size limit. Otherwise the limit is
            // in units of 1024 bytes.
            var maxLength = fileOptions.MaxLength ?? 0;
            // Если выбраны только визирующие/подписывающие для отправки, то нужно удалить ЭЦП, не относящиеся к ним.
            // Кроме того, отправляем ЭЦП только для файлов тех визирующих/подписывающих,
            // которых можно отправлять (например, были которым файлы перевизированы из старого представления визы).
            var approvalLids = DocumentList.SelectMany(d => d.Approval).Where(app => app.Contact != null && app.Contact.OfficialPerson != null).Select(app => app.Contact.OfficialPerson.LID);
            var possibleSigns = _signs?.Where(app => app.Contact != null && app.Contact.OfficialPerson != null).Select(app => app.Contact.OfficialPerson.LID);
            var possibleVisas = _visas?.Where(app => app.Contact != null && app.Contact.OfficialPerson != null).Select(app => app.Contact.OfficialPerson.LID);
            foreach (var document in DocumentList)
            {
                // A document file is dropped when its size in KB reaches the limit or its
                // extension is not allowed. For example, with a limit of 500, a file of 512000
                // bytes (500 KB) is dropped, while one of 511999 bytes stays.
                document.File.RemoveAll(f => (maxLength != 0 && (decimal.Divide(f.Size.Value, 1024) >= maxLength)) || !extFilter.IsValidExt(f.Extension));
                document.File.ForEach(f =>
                {
                    f.ModificationTime = null;
                    // A signature with a contact is removed when it has no official person, or
                    // when its person's LID is found in none of the three LID sets. A null _signs
                    // or _visas counts as not found. Signatures without a contact are kept.
                    f.EDS.RemoveAll(eds => eds.EDSContact != null && eds.EDSContact.Contact != null && (eds.EDSContact.Contact.OfficialPerson == null
                                                                                                        || approvalLids.FirstOrDefault(lid => lid == eds.EDSContact.Contact.OfficialPerson.LID) == null
                                                                                                        && possibleSigns?.FirstOrDefault(lid => lid == eds.EDSContact.Contact.OfficialPerson.LID) == null
                                                                                                        && possibleVisas?.FirstOrDefault(lid => lid == eds.EDSContact.Contact.OfficialPerson.LID) == null));
                });
            }

            foreach (var approval in DocumentList.SelectMany(d => d.Approval))
            {
                // Approval files are kept only when the rule includes files for that approval kind
                // and the size and extension checks pass. Everything else is removed.
                var include = approval.Kind == XSD.ApprovalKind.Visa && rule.NotificationConfig.Visa.File.Include
                               || approval.Kind == XSD.ApprovalKind.Sign && rule.NotificationConfig.Sign.File.Include;
                approval.File.RemoveAll(f => (include && (maxLength == 0 || (decimal.Divide(f.Size.Value, 1024) < maxLength)) && extFilter.IsValidExt(f.Extension)) == false);
                approval.File.ForEach(f =>
                {
                    // On approval files the check is stricter: the signer must appear in an
                    // approval of the package and their LID must start with "0.".
                    f.EDS.RemoveAll(eds => eds.EDSContact != null && eds.EDSContact.Contact != null && (eds.EDSContact.Contact.OfficialPerson == null
                                                                                                        || approvalLids.FirstOrDefault(lid => lid == eds.EDSContact.Contact.OfficialPerson.LID) == null
                                                                                                        || eds.EDSContact.Contact.OfficialPerson.LID.StartsWith("0.") == false));
                });
                approval.File.ForEach(f => f.ModificationTime = null);
            }

            // Removes contact addresses, or just the region, according to the rule's contact
            // settings.
            RemoveAddress(rule.ScriptConfig.Contact.Address.Include, rule.ScriptConfig.Contact.Address.Region.Include);

            //Очищаем BatchLID
            DocumentList.ForEach(d => d.BatchLID = null);
        }

        public void Save(string msgDirectory)
        {
            // Serializes Passport into msgDirectory with the ReportInfo serializer. The file
            // bodies are written separately by ExportFileContents.
            ExportBuilder.Save(msgDirectory, SevSerializer.ReportInfoSerializer);
        }

        /// <summary>
        /// UIDs are filled only where they are missing, and in ascending numeric LID order, so new
        /// identifiers are created in a predictable sequence. Every LID must parse as a long, or
        /// long.Parse throws.
        /// </summary>
        internal override void CreateRequiredUID()
        {
            foreach (var document in DocumentList.OrderBy(d => long.Parse(d.LID)))
            {
                if (document.UID == null)
                {
                    // A document UID is always looked up through DOC_RC_Entity, whatever kind of
                    // document it is.
                    document.UID = GetOrCreateDocUID<DOC_RC_Entity>(document.LID);
                }
                foreach (var file in document.File.OrderBy(file => long.Parse(file.LID)))
                {
                    if (file.UID == null)
                    {
                        file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
                    }
                    if (file.eTag == null)
                    {
                        // The eTag is kept as its own identifier under the REF_FILE.ETAG key,
                        // separate from the file UID.
                        file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
                    }
                }
                foreach (var approval in document.Approval.OrderBy(a => long.Parse(a.LID)))
                {
                    if (approval.UID == null)
                    {
                        // Approval UIDs are tied to PRJ_VISA_SIGN rows through the approval's LID.
                        approval.UID = GetOrCreateUID<PRJ_VISA_SIGN_Entity>(approval.LID);
                    }
                    foreach (var file in approval.File.OrderBy(file => long.Parse(file.LID)))
                    {
                        if (file.UID == null)
                        {
                            file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
                        }
                        if (file.eTag == null)
                            file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the checks in BuildNotification. The project-registration case also needs stage
        /// 9 here, so a project at any other stage does not count for that section alone.
        /// </summary>
        public bool HasSubscriptions(PRJ_RC_Entity document, SendProjectReportRule rule, XSD.Subscriptions subscriptions)
        {
            return subscriptions.Registration.Include && rule.NotificationConfig.Registration.Include
                   || subscriptions.SignDirection.Include && rule.NotificationConfig.SignDirection.Include != VisaSignInclude.None
                   || subscriptions.VisaDirection.Include && rule.NotificationConfig.VisaDirection.Include != VisaSignInclude.None
                   || subscriptions.SignInformation.Include && rule.NotificationConfig.Sign.Include != VisaSignInclude.None
                   || subscriptions.VisaInformation.Include && rule.NotificationConfig.Visa.Include != VisaSignInclude.None
                   || subscriptions.ProjectRegistrationSubscription.Include && rule.NotificationConfig.ProjectRegistration.Include && document.PRJ_STAGE == 9
                   || subscriptions.AddresseeRegSubscription.Include;
        }

        /// <summary>
        /// Marks confidential files of the project as not sendable when the recipient is not an IOD
        /// organization. Files and ProjectRegistration take only files with SEND_ENABLED 1, so this
        /// affects them only when it is called first.
        /// </summary>
        public void CheckIODOrganization(PRJ_RC_Entity document)
        {
            // Если получатель не является организацией ИОД МЭДО, удаляем экземпляры файлов с грифом
            if (!this.ParticipantIsIODOrganization)
            {
                document.REF_FILE_List.ForEach(file =>
                    {
                        // Applies only to files that have a security level whose classifier is
                        // marked CONFIDENTIONAL 1. The change is made on the loaded entity, and
                        // nothing here saves it.
                        if (file.SECURLEVEL.HasValue && file.SECURITY_CL_Ref.Entity.CONFIDENTIONAL == 1)
                        {
                            file.SEND_ENABLED = 0;
                        }
                    });
            }
        }
    }
}
