/*
 * Registers an incoming project document received in an exchange message as a new project record
 * (PRJ_RC) in a chosen document group. Register is the single entry point. It checks for a repeat
 * receipt and for the recipient, and it finds any earlier version of the same document. It then
 * runs the Register* section methods in a fixed order, each writing into the one PRJ_RC_Helper
 * record and its change set. Problems are reported through Collision, which either logs them or is
 * asked to stop the import (mustThrow). The log is attached as a hidden file before saving. After
 * the save, UID associations are written so that later versions and repeat receipts can be
 * recognised.
 */
namespace Briraria.Delo.Sev.Service
{
    using Briraria.Delo.Common;
    using Briraria.Delo.Exceptions;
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
    using System.Text;

    /// <summary>
    /// Importer for one incoming project message; an instance is built per message, and Register is
    /// called on it once, because the main document and the new record are held in fields.
    /// </summary>
    internal class ProjectRegistrationFillHelper : BaseImportHelper
    {
        /// <summary>
        /// Set from the system option CB_FUNCTIONS. It selects the CB file-name patterns in
        /// RegisterFilesType and turns on the confidentiality check for document files in
        /// RegisterFileAccess.
        /// </summary>
        private bool _isCB;

#region Constructor and Variables

        /// <summary>
        /// Main document of the message, assigned at the start of Register; every section method
        /// reads it, so none of them may run before Register sets it.
        /// </summary>
        private Document _mainDocument;

        private DocumentInfo _documentInfo;

        private DOCGROUP_CL_Entity _docGroup;

        /// <summary>
        /// Import rules deciding which sections are filled (each section checks its own Use flag)
        /// and the registration parameters such as the executor list and the representative person.
        /// </summary>
        private ProjectReceiveRuleConfig _config;

        /// <summary>
        /// Shared builder holding the new project record and the change set that Register saves at
        /// the end; all Append_* calls from the sections go into it.
        /// </summary>
        private PRJ_RC_Helper _prjRcHelper;

        /// <summary>
        /// Folder holding the message's resource files; resource names are resolved against it by
        /// GetMessageFilePath.
        /// </summary>
        private string _messageDirectory;

        /// <summary>
        /// The group and sender are fixed here, and Register relies on them already being checked;
        /// a group that fails a check raises its collision with mustThrow set.
        /// </summary>
        internal ProjectRegistrationFillHelper(DocumentInfo documentInfo,
                                               string dueDocGroup,
                                               ProjectReceiveRuleConfig config,
                                               string messageDirectory,
                                               DEPARTMENT_Entity owner,
                                               ORGANIZ_CL_Ref senderRef)
            : base(config.Contact, owner)
        {
            // Base-class switch, set to true for every import done by this helper.
            AllParticipantsAreCollectiveOrganization = true;
            // The helper is tied to the current save context and the current user, with a fresh
            // Changes set that collects every entity added during Register until the single Save
            // call.
            _prjRcHelper = new PRJ_RC_Helper
                           {
                               ViewContext = DOC_RCSaveContext.Current,
                               Changes = new Changes(),
                               User = UserContext.Current.USER_CL
                           };

            _documentInfo = documentInfo;

            // The group is looked up by the DUE passed in.
            _docGroup = (new DOCGROUP_CL_Ref(dueDocGroup)).Entity;
            // The target group must be a leaf of the outgoing kind (RC_TYPE 3), with project
            // numbering enabled. Any other group stops construction.
            if (_docGroup.RC_TYPE != (int)DOC_TYPES.BLANK || _docGroup.PRJ_NUM_FLAG != 1 || !_docGroup.IsLeaf())
                Collision(14, null, true);

            _senderOrganizationRef = senderRef;

            // A template containing {@} takes the number from the incoming document, and collision
            // 58 is raised with the group name when such a group has COPY_NUMBER_FLAG_PRJ set to
            // 0.
            if (_docGroup.PRJ_SHABLON.Contains("{@}") && _docGroup.COPY_NUMBER_FLAG_PRJ == 0) Collision(58, _docGroup.CLASSIF_NAME, true);

            _config = config;
            _messageDirectory = messageDirectory;
            _isCB = SysContext.Current.SYS_PARMS.IsOptionAvailable("CB_FUNCTIONS");
        }

#endregion

#region Public Method Register

        /// <summary>
        /// Fills a new project record from the message, saves it and returns its ISN_PRJ. It also
        /// appends the UID of every approval in the main document to visaSignUIDs, including
        /// approvals that RegisterApproval skipped. The section calls below are ordered: the note
        /// is built up in call order, and the security level is set before files so the file check
        /// can compare against it.
        /// </summary>
        internal long Register(List<string> visaSignUIDs)
        {
            //регистрация основного документа
            _mainDocument = _documentInfo.DocumentList.Document.Single(d => d.MainDocument);

            // определяем наличие проекта с документом документом-оригиналом 
            var prj = AssociationHelper.Ref<PRJ_RC_Entity>(_mainDocument.VersionUID, _ownerOrganizationRef.DUE, _senderOrganizationRef.DUE);
            // The key is the document's VersionUID plus the owner and sender DUEs, the same key
            // written after Save at the end of this method, so a hit means this exact version was
            // already registered.
            if (prj != null)
                Collision((int)SevCollisionCode.SecondReceiving, null, true);

            // Only proceed when the owner organization is among the message's recipient contacts;
            // otherwise collision 15 is raised.
            if (!_documentInfo.Header.Recipient.Contact.Exists(c => c.Organization.UID == _ownerOrganizationUID))
                Collision(15, null, true);

            // The batch association is keyed by the document UID rather than the version UID, so
            // all versions of one document resolve to the same batch.
            string prjBatch = AssociationHelper.LocalId(_mainDocument.UID, "PRJ_RC.PRJ_BATCH", _ownerOrganizationRef.DUE, _senderOrganizationRef.DUE);
            // The stored id has its first four characters dropped and the remainder parsed as the
            // batch number; no stored id means this is the first version.
            long? prjBatchNumber = prjBatch != null ? long.Parse(prjBatch.Substring(4)) : (long?)null;
            var currentBatchPrjRc = _prjRcHelper.Create(_docGroup.Ref);
            PRJ_RC_Entity prevVersionPrjRc = null;
            string freeNum = null;
            int orderNum = 0;

            // For a later version the new record joins the existing batch. It inherits number
            // fields from the record currently flagged as current, and RegisterExecutors and the
            // security step below also copy from it.
            if (prjBatchNumber != null)
            {
                var prjRcQueryBatch = new Query<PRJ_RC_Entity>();
                prjRcQueryBatch.SetCriterion(p => p.ISN_PRJ_BATCH, prjBatchNumber);
                prjRcQueryBatch.SetCriterion(p => p.CURRENT_FLAG, 1);
                // Single expects exactly one current record in the batch and throws when there are
                // none or several.
                prevVersionPrjRc = prjRcQueryBatch.Search().Single();
                currentBatchPrjRc.ISN_PRJ_BATCH = prjBatchNumber.Value;
                // For example, a previous version 2 gives this record version 3.
                currentBatchPrjRc.PRJ_VERSION = prevVersionPrjRc.PRJ_VERSION + 1;
                freeNum = prevVersionPrjRc.FREE_NUM;
                orderNum = prevVersionPrjRc.ORDER_NUM;
            }

            //Обновляем информацию об основном документе
            currentBatchPrjRc.PRJ_DATE = DateTime.Today; //Дата документа приравнивается к текущей дате
            // Composition is limited to 255 characters and annotation to 2000; both are normalized
            // first.
            currentBatchPrjRc.CONSISTS = ValidateLength(NormalizeText(_mainDocument.Consists), 255, "Состав");
            currentBatchPrjRc.ANNOTAT = ValidateLength(NormalizeText(_mainDocument.Annotation), 2000, "Содержание");

            // These inherited values are set before RegisterFreeNum, which overwrites the helper
            // record's FREE_NUM and ORDER_NUM when the group template contains {@}.
            currentBatchPrjRc.FREE_NUM = freeNum;
            currentBatchPrjRc.ORDER_NUM = orderNum;

            currentBatchPrjRc.E_DOCUMENT = (int) _mainDocument.EDocument;

            // The document's own note goes into the note builder first, so it precedes the
            // registration line and writer list added by later sections.
            AppendNote(_mainDocument.Note);

            RegisterFreeNum();

            //Регистрация исполнителей
            RegisterExecutors(prevVersionPrjRc);

            //Регистрация реквизитов корреспондента
            RegisterDocumentCorrespondent();

            //Регистрация планового срока
            RegisterPlanDate();

            //Регистрация гриф секретности
            if (_config.Project.Access.Use && _mainDocument.Access != null)
            {
                // The level is looked up by UID and name. When it is not found, collision 27 is
                // only logged and SECURLEVEL is left unset, and in that case it is not copied from
                // a previous version either.
                var security = GetClassif<SECURITY_CL_Entity>(_mainDocument.Access.UID, _mainDocument.Access.Name);
                if (security == null)
                    Collision(27, _mainDocument.Access.Name, false);
                else
                    currentBatchPrjRc.SECURLEVEL = security.ISN_LCLASSIF;
            }
            else if (prevVersionPrjRc != null)
            {
                // берем значение из предыдущей версии если классификатор гриф секретности здесь не указали
                currentBatchPrjRc.SECURLEVEL = prevVersionPrjRc.SECURLEVEL;
            }

            // The order of the following calls matters: RegisterFiles runs after SECURLEVEL is
            // set, and RegisterExpansion runs last so extensions see the fully filled record.
            RegisterRubric();
            RegisterFiles(); //Регистрация файлов
            RegisterAddressee(); //регистрация адресата
            RegisterDocumentWriter(); //регистрация исполнителя проекта документа
            RegisterApproval(); //регистрация подписания\согласования документов

            RegisterAdditionalField(); //регистрация доп. полей

            RegisterLinks();

            RegisterExpansion();

            //Обновляем примечание
            if (_noteBuilder.Length != 0)
            {
                NormalizeText(_noteBuilder);
                currentBatchPrjRc.NOTE = ValidateLength(_noteBuilder.ToString(), 2000, "Примечание документа");
            }
            // Default rules are applied before the mandatory check so that values they fill count
            // as present; any fields still empty are listed by name in collision 51.
            _prjRcHelper.ApplyDefaultRules();
            var missingRules = new List<string>();
            if (!_prjRcHelper.ValidateMandatoryRules(PrjMandatoryRules.NoRules, missingRules))
                Collision(51, $"Отсутствуют значения в одном или нескольких реквизитах: {string.Join(", ", missingRules.ToArray())}", true);

            // When any collision was logged, the log is attached as a hidden text file. It has
            // digital signing and sending disabled, and it is added before Save so it is stored
            // with the record.
            if (CollisionLog.Length > 0)
            {
                var logFile = _prjRcHelper.Append_REF_FILE("Протокол регистрации.txt", null);
                RefFileHelper.SetContents(logFile, new MemoryStream(Encoding.UTF8.GetBytes(CollisionLog.ToString())));
                logFile.IS_HIDDEN = 1;
                logFile.APPLY_EDS = 0;
                logFile.SEND_ENABLED = 0;
                _prjRcHelper.ApplyDefaultRefFileRules(logFile);
            }

            // A LogicException from saving is turned into collision 51 carrying the exception
            // message, with mustThrow set.
            try
            {
                _prjRcHelper.Changes.Save();
            }
            catch (LogicException excpt)
            {
                Collision(51, excpt.Message, true);
            }

            // These run after Save so that the record's keys are the persisted ones. The first
            // links the document UID to the batch, which the batch lookup above reads for later
            // versions. The second links the version UID to this record, which the repeat check
            // at the start reads.
            AssociationHelper.AssignUID("PRJ_RC.PRJ_BATCH", currentBatchPrjRc.ISN_PRJ_BATCH, _mainDocument.UID, _ownerOrganizationRef.DUE, _senderOrganizationRef.DUE);
            AssociationHelper.AssignUID(currentBatchPrjRc.Ref.GetEntityName(), currentBatchPrjRc.ISN_PRJ, _mainDocument.VersionUID, _ownerOrganizationRef.DUE, _senderOrganizationRef.DUE);

            // The caller receives every approval UID, whether or not RegisterApproval stored a
            // visa for it.
            foreach (var sign in _mainDocument.Approval)
                visaSignUIDs.Add(sign.UID);

            return _prjRcHelper.PrjRc.ISN_PRJ;
        }

        /// <summary>
        /// Applies only to groups whose template contains {@}. It takes the sender's registration
        /// number as FREE_NUM and computes ORDER_NUM from it when COPY_NUMBER_FLAG_PRJ is 1. When
        /// PRJ_TEST_UNIQ_FLAG is 1, it raises collision 63 if the number is already used.
        /// </summary>
        private void RegisterFreeNum()
        {
            if (!_docGroup.PRJ_SHABLON.Contains("{@}"))
                return;

            _prjRcHelper.PrjRc.FREE_NUM = _mainDocument.RegistrationInfo.Number;

            if (_docGroup.COPY_NUMBER_FLAG_PRJ == 1)
                _prjRcHelper.PrjRc.ORDER_NUM = _prjRcHelper.CalcOrderNum(_prjRcHelper.PrjRc.FREE_NUM);

            if (_docGroup.PRJ_TEST_UNIQ_FLAG == 1 && !_prjRcHelper.IsFreeNumUnique())
                Collision(63, null, true);
        }

#endregion

#region Fill Sections

        /// <summary>
        /// For a first version (null argument), executors come from the configured user list. Only
        /// leaf departments whose organization is the owner are kept, and an empty result raises
        /// collision 52. The first executor in the record's list gets all four CAN_* rights. For a
        /// later version, each previous executor is appended again with its four rights copied
        /// unchanged.
        /// </summary>
        private void RegisterExecutors(PRJ_RC_Entity currentVersion)
        {
            long listId = _config.RegistrationParams.ExecutorListID;

            if (currentVersion == null)
            {
                var execList = ClassifHelper.GetClassifRefsFromUserList<DEPARTMENT_Ref>(new USER_LISTS_Ref(listId), true, showLeafsOnly: true)
                    .Where(e => IsOwnerOrganization(ClassifHelper.GetOrganizationLinkFromDepartment(e.DUE)));

                if (execList.FirstOrDefault() == null)
                    Collision(52, null, true);

                foreach (var execRef in execList)
                    _prjRcHelper.Append_PRJ_EXEC(execRef);

                PRJ_EXEC_Entity ispKrtl = _prjRcHelper.PrjRc.PRJ_EXEC_List.First();
                ispKrtl.CAN_MANAGE_APPROVAL = 1;
                ispKrtl.CAN_MANAGE_EXEC = 1;
                ispKrtl.CAN_WORK_WITH_FILES = 1;
                ispKrtl.CAN_WORK_WITH_PRJ = 1;
            }
            else
            {
                // Executors of the earlier version are carried over as they are; the user list is
                // not consulted for later versions.
                currentVersion.PRJ_EXEC_List.ForEach(previous =>
                {
                    var current = _prjRcHelper.Append_PRJ_EXEC(previous.PERSON_Ref);
                    current.CAN_MANAGE_APPROVAL = previous.CAN_MANAGE_APPROVAL;
                    current.CAN_MANAGE_EXEC = previous.CAN_MANAGE_EXEC;
                    current.CAN_WORK_WITH_FILES = previous.CAN_WORK_WITH_FILES;
                    current.CAN_WORK_WITH_PRJ = previous.CAN_WORK_WITH_PRJ;
                });
            }
        }

        private void RegisterDocumentCorrespondent()
        {
            // Adds a registration line to the note. The date format escapes the slashes, so they
            // print as literal '/' whatever the culture's date separator. The version suffix is
            // added only when the document has a Version.
            var sender = _documentInfo.Header.Sender.Contact;

            //Отображаем информацию о регистрации
            //"Зарегистрирован в ... за № ...{ от ...}{ (№ версии ...)}"
            AppendNote("Зарегистрирован в {0} за № {1} от {2:dd\\/MM\\/yyyy}{3}", sender.Organization.ShortName, _mainDocument.RegistrationInfo.Number, _mainDocument.RegistrationInfo.Date, _mainDocument.Version != null ? string.Format(" (№ версии {0})", _mainDocument.Version) : string.Empty);
        }

        //плановый срок исполнения проекта
        private void RegisterPlanDate()
        {
            // The plan date is set only when the document carries control information; otherwise
            // the value from Create stays.
            if (_mainDocument.Control != null)
            {
                _prjRcHelper.PrjRc.PLAN_DATE = _mainDocument.Control.Deadline;
            }
        }

        /// <summary>
        /// Adds one sending entry per addressee when the Addressee section is enabled. A return
        /// inside the lambda skips only that addressee, and it also skips the extension hook for
        /// it.
        /// </summary>
        private void RegisterAddressee()
        {
            if (!_config.Project.Addressee.Use) return;

            _mainDocument.Addressee.ForEach(a =>
            {
                PRJ_REF_SEND_Entity refSend = null;

                Contact contact = a.Contact;
                PrivatePerson physicalPerson = a.PrivatePerson;

                if (contact != null)
                {
                    var org = GetOrganization(contact);
                    if (org == null)
                    {
                        Collision(49, FormatContact(contact), false);
                        return;
                    }

                    // For the owner organization the addressee must resolve to a department that
                    // is not deleted. When neither department nor official person is given, the
                    // configured representative is used, and it must lie in the owner branch; any
                    // failure logs collision 49.
                    if (IsOwnerOrganization(org.DUE))
                    { //Адресат - собственная организация адресата
                        DEPARTMENT_Entity department = null;

                        // Если подразделение и должностное лицо не задано, то возьмем представителя от параметров регистрации
                        // если представитель в контексте организации адресата
                        if (contact.Department == null && contact.OfficialPerson == null)
                        {
                            department = new DEPARTMENT_Ref(_config.RegistrationParams.RepresentativePerson).Entity;
                            if (!IsDepartmentInBranch(_ownerBranch, department) || department.DELETED == 1)
                            {
                                Collision(49, FormatContact(contact), false);
                                return;
                            }
                        }
                        else
                        {
                            // По имени подразделения и должностному лицу определяем ответственного исполнителя
                            department = contact.OfficialPerson == null
                                             ? GetDepartment(contact, ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE))
                                             : GetOfficialPerson(contact, ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE));
                            if (department == null || department.DELETED == 1)
                            {
                                Collision(49, FormatContact(contact), false);
                                return;
                            }
                        }
                        refSend = _prjRcHelper.Append_PRJ_REF_SEND(department.Ref);
                    }
                    else
                    {
                        //Адресат – другая организация
                        refSend = _prjRcHelper.Append_PRJ_REF_SEND(GetContact(org, contact));

                        var officialPerson = contact.OfficialPerson;
                        var departmentInfo = contact.Department;

                        //ФИО
                        if (officialPerson != null)
                            refSend.SEND_PERSON = ValidateLength(officialPerson.FIO ?? string.Empty, PRJ_RC_Helper.SEND_PERSON_MAX_LENGTH, "Кому адресовано");
                        else if (departmentInfo != null)
                            refSend.SEND_PERSON = ValidateLength(departmentInfo.Name ?? string.Empty, PRJ_RC_Helper.SEND_PERSON_MAX_LENGTH, "Кому адресовано");
                    }
                }
                else if (physicalPerson != null)
                {
                    // A private person is mapped to a citizen entry.
                    refSend = _prjRcHelper.Append_PRJ_REF_SEND(GetCitizen(physicalPerson));
                }

                //#48953: #132435: Не устанавливать факт отправки, если ответственным исполнителем назначен представитель.
                if (string.IsNullOrEmpty(refSend.DUE_DEP) || !refSend.DUE_DEP.StartsWith("0."))
                {
                    refSend.CONSISTS = a.Consists;

                    //Вид доставки
                    if (!string.IsNullOrEmpty(a.Type))
                    {
                        // The delivery type is looked up by name and must match exactly one
                        // classifier entry. Zero or several matches only log collision 61 and
                        // leave ISN_DELIVERY unset.
                        var deliveryQueryBind = new Query<DELIVERY_CL_Entity>();
                        deliveryQueryBind.TextCriterion(d => d.CLASSIF_NAME, a.Type, true);

                        var listDelivery = EntityHelper.SearchRef<DELIVERY_CL_Ref>(deliveryQueryBind.SA);
                        if (listDelivery.Count != 1)
                        {
                            Collision(61, $"Не смогли идентифицировать вид отправки/доставки: {a.Type}", false);
                        }
                        else
                        {
                            refSend.ISN_DELIVERY = listDelivery.Single().ISN_LCLASSIF;
                        }
                    }
                }

                RegisterExpansionAddresse(_documentInfo, a, refSend);
            });

        }

        /// <summary>
        /// Turns each approval into a visa or signature entry, using the Sign options for
        /// signatures and the Visa options for visas. Unresolved signers raise collision 45 with
        /// mustThrow set. Signers from other organizations are skipped when their options say
        /// Extraction, and a second entry for the same person is skipped with collision 56.
        /// </summary>
        private void RegisterApproval()
        {
            _mainDocument.Approval.ForEach(approval =>
            {
                var options = approval.Kind == ApprovalKind.Sign ? _config.Project.Sign : _config.Project.Visa;
                DEPARTMENT_Entity person = null;
                Contact contact = approval.Contact; //подписал\согласовал
                ORGANIZ_CL_Ref org = GetOrganization(contact);
                if (org == null)
                    Collision(45, FormatContact(contact), true);
                var department = ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE);

                if (IsOwnerOrganization(org.DUE))
                {
                    // Визирующий\подписывающий из текущей организации, определим его из классификатора Сотрудники
                    if (contact.OfficialPerson == null)
                    {
                        // With no official person given, the configured representative stands in,
                        // and it must be within the owner's department branch and not deleted.
                        person = new DEPARTMENT_Ref(_config.RegistrationParams.RepresentativePerson).Entity;
                        if (!IsDepartmentInBranch(department, person) || person.DELETED == 1)
                            Collision(45, null, true);
                    }
                    else
                    {
                        person = GetOfficialPerson(contact, department);
                        if (person == null || person.DELETED == 1)
                            Collision(45, FormatContact(contact), true);
                    }
                }
                else
                {
                    // Визирующий\подписывающий из сторонней организации, определим его по таблице внешних контактов
                    if (options.Use == VisaSignUse.Extraction)
                        return; // если для его должности указано только извлечение, то переходим к следующему
                    // An external signer is mapped through the organization's contact table to a
                    // department entry.
                    person = ClassifHelper.Contact2Department(GetContact(org, contact)).Entity;
                }

                // чья виза (если доп. виза)
                DEPARTMENT_Ref parent = null;
                Contact pcontact = approval.ParentContact;
                // The parent (whose visa this additional visa is) is resolved only when Use is None,
                // as on update. Otherwise the visa is stored without a parent.
                if (pcontact != null && options.Use == VisaSignUse.None)
                {
                    var parentOrg = GetOrganization(pcontact);
                    if (parentOrg == null)
                        Collision(46, FormatContact(pcontact), false);
                    else if (IsOwnerOrganization(parentOrg.DUE))
                    {
                        department = ClassifHelper.GetDepartmentLinkFromOrganization(parentOrg.DUE);
                        //визирование\подписание от собственной организации, определим его из классификатора Сотрудники
                        if (pcontact.OfficialPerson == null)
                        {
                            parent = new DEPARTMENT_Ref(_config.RegistrationParams.RepresentativePerson);

                            if (!IsDepartmentInBranch(department, parent.Entity))
                                Collision(46, null, true);
                        }
                        else
                        {
                            var parentPerson = GetOfficialPerson(pcontact, department);
                            if (parentPerson == null)
                                Collision(46, FormatContact(pcontact), false);
                            else
                                parent = parentPerson.Ref;
                        }
                    }
                    else
                    {
                        parent = ClassifHelper.Contact2Department(GetContact(parentOrg, pcontact));
                    }
                }

                //#136282: не повторяем визы для одного и того же пользователя
                if (_prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Exists(pvs => pvs.DUE_PERSON == person.DUE))
                {
                    Collision(56, FormatDoubleVS(person.CLASSIF_NAME, (int)approval.Kind), false);
                    return;
                }

                //добавляем визирование или подписание проекта документа
                var visaEntity = _prjRcHelper.Append_PRJ_VISA_SIGN(person.Ref, parent, (int)approval.Kind);

                // Если необходимо записать информацию о визировании/подписании (дата, тип)

                if (options.Content.Use)
                {
                    if (approval.SignDate != null)
                    {
                        visaEntity.REP_DATE = approval.SignDate;
                        if (approval.Kind == ApprovalKind.Visa)
                        {
                            //тип визы
                            var visa = GetClassif<VISA_TYPE_CL_Entity>(null, approval.MainInfo);
                            if (visa == null)
                                Collision(47, approval.MainInfo, true);
                            visaEntity.ISN_VISA_TYPE = visa.ISN_LCLASSIF;
                        }
                        else
                        {
                            //тип подписи
                            if (GetSignType(approval.MainInfo) == null)
                                Collision(48, approval.MainInfo, true);
                            visaEntity.SIGN_TYPE = GetSignType(approval.MainInfo);
                        }
                    }

                    //Доп. информацию
                    visaEntity.REP_TEXT = ValidateLength(approval.AddInfo, 2000, "Доп. информация о визировании/подписании проекта");
                }

                // если ПОРУЧЕНИЕ и ордер визирующих/подписывающих ВАЖЕН,
                // устанавливаем Срок визирования/подписания и ордер таких операций
                if (options.SendOptions.Send && approval.TermDate != null && IsOwnerOrganization(org))
                {
                    if (approval.TermDate > _prjRcHelper.PrjRc.PRJ_DATE)
                        visaEntity.TERM_DATE = approval.TermDate;
                    else
                    {
                        Collision(59, $"{approval.TermDate} > {_prjRcHelper.PrjRc.PRJ_DATE}", false);
                        visaEntity.TERM = options.SendOptions.Term;
                        visaEntity.TERM_FLAG = (int)options.SendOptions.TermFlag;
                    }

                    // Each sent approval takes the next wait step: if the highest WAIT_FLAG in the
                    // list is 2, this entry gets 3.
                    visaEntity.WAIT_FLAG = _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Max(vs => vs.WAIT_FLAG) + 1;
                    visaEntity.WEIGHT_SND = 1;
                }

                // Регистрация файлов на визировании/подписании файла
                if (options.Content.File.Use)
                    RegisterFiles(approval.File, person.DUE);

                // The approval UID is associated with the new entry under the owner DUE only,
                // unlike the record-level associations in Register, which also include the sender
                // DUE.
                AssociationHelper.AssignUID(visaEntity.Ref.GetEntityName(), visaEntity.ISN_PRJ_VISA_SIGN, approval.UID, _ownerOrganizationRef.DUE);
            });
        }

        //Регистрация файлов
        private void RegisterFiles()
        {
            // Document-level files are added only when the File section is enabled; they carry no
            // person DUE.
            if (!_config.Project.File.Use) return;

            RegisterFiles(_mainDocument.File, null);
        }

        /// <summary>
        /// Adds each rubric found by UID and name; a rubric that cannot be found is only logged as
        /// collision 28 and skipped.
        /// </summary>
        private void RegisterRubric()
        {
            if (!_config.Project.Rubric.Use) return;

            _mainDocument.Rubric.ForEach(r =>
            {
                var rubric = GetClassif<RUBRIC_CL_Entity>(r.UID, r.Name);
                if (rubric == null)
                {
                    Collision(28, r.Name, false);
                    return;
                }

                //Добавляем рубрику
                _prjRcHelper.Append_PRJ_REF_RUBRIC(rubric.Ref);
            });
        }

        // Создание одного или множества файлов
        private void RegisterFiles(List<DeloFile> fileList, string duePerson)
        {
            // The group's file constraints are checked against the files already on the record
            // plus each new one. The category is PRJ_RC for document files (no person) and
            // PRJ_VISA_SIGN for approval files.
            var constraint = new DGFileConstraintHelper
            {
                Category = string.IsNullOrEmpty(duePerson) ? "PRJ_RC" : "PRJ_VISA_SIGN",
                DueDocGroup = _prjRcHelper.PrjRc.DUE_DOCGROUP,
                SourceList = _prjRcHelper.PrjRc.REF_FILE_List.Select(rf => new FileItem {Isn = rf.ISN_REF_FILE, isNew = false, Name = rf.DESCRIPTION, Size = rf.FILESIZE}).ToList()
            };

            foreach (var XSDFile in fileList)
            {
                // The resource is matched by ID; SingleOrDefault throws when several resources
                // share one ID.
                var resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == XSDFile.ResourceID);
                var fileUniqueName = GetMessageFilePath(resource.UniqueName);
                //проверяем наличие файла
                if (!File.Exists(fileUniqueName))
                    Collision(11, "Файл не найден: " + fileUniqueName, true);

                var sfile = new FileInfo(fileUniqueName);
                var fitem = new FileItem
                {
                    Isn = XSDFile.UID.GetHashCode(),
                    Name = sfile.Name,
                    isNew = true,
                    Size = RefFileHelper.CalculateRefFileSize(sfile.Length)
                };

                // A file rejected by the group constraints is skipped silently; the remaining
                // files are still processed.
                if (!constraint.AppendItem(fitem)) continue;

                //добавляем файл
                var newRefFile = _prjRcHelper.Append_REF_FILE(fileUniqueName, duePerson);
                RefFileHelper.SetContents(newRefFile, fileUniqueName);
                // The description defaults to the file name when the message gives none, and is
                // limited to 255 characters.
                newRefFile.DESCRIPTION = ValidateLength(XSDFile.Description ?? sfile.Name, 255, "Описание файла");

                // The key combines ObjectSendTimePrefix with the entity name and the new file's
                // ISN; the message header time is stored under it.
                var eTagFlagName = string.Format(ObjectSendTimePrefix, "REF_FILE", newRefFile.ISN_REF_FILE);

                //Привязка ETag
                AssociationHelper.AssignUID("REF_FILE.ETAG", newRefFile.ISN_REF_FILE, XSDFile.eTag, _ownerOrganizationRef.DUE);
                AssociationHelper.AssignUID(newRefFile.Ref.GetEntityName(), newRefFile.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);

                CUSTOM_STORAGE_Helper.Save(eTagFlagName, new[] {_documentInfo.Header.Time.ToString()}, 128, newRefFile.ISN_REF_FILE.ToString());

                //Регистрация ЭЦП
                RegisterFileEDS(XSDFile, newRefFile, _prjRcHelper);

                //Регистрация ограничения доступа
                RegisterFileRestriction(XSDFile.Restriction, newRefFile);

                //Регистрация грифа секретности
                RegisterFileAccess(XSDFile.Access, newRefFile, String.IsNullOrEmpty(duePerson));
            }

            // Runs after each batch of files, including the approval-file batches, and
            // re-evaluates the whole file list of the record.
            RegisterFilesType();
        }

        /// <summary>
        /// Adds one signature entry per EDS item of the file, with contents read from the signature
        /// resource. The signer's DUE is filled only when the signer's organization is known
        /// through an association and the contact resolves; otherwise it stays null.
        /// </summary>
        private void RegisterFileEDS(DeloFile XSDFile, REF_FILE_Entity file, IFileHelper fileHelper)
        {
            foreach (var rfe in XSDFile.EDS)
            {
                var resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == rfe.ResourceID);
                var fileUniqueName = GetMessageFilePath(resource.UniqueName);

                //проверяем наличие файла
                if (!File.Exists(fileUniqueName))
                    Collision(11, "Файл не найден: " + fileUniqueName, true);

                string duePerson = null;
                if (rfe.EDSContact != null && rfe.EDSContact.Contact != null && rfe.EDSContact.Contact.Organization != null)
                {
                    var org = AssociationHelper.Entity<ORGANIZ_CL_Entity>(rfe.EDSContact.Contact.Organization.UID);
                    if (org != null)
                    {
                        var depRef = GetContact(org.Ref, rfe.EDSContact.Contact);
                        if (depRef != null && depRef.Entity != null)
                        {
                            duePerson = ClassifHelper.Contact2Department(depRef).DUE;
                        }
                    }
                }

                var rfileEDS = fileHelper.Append_REF_FILE_EDS(file.Ref);

                RefFileHelper.SetContents(rfileEDS, fileUniqueName);
                // Т.к. структура сертификата не известна, то оставим пустое значение 
                rfileEDS.ID_CERTIFICATE = null;
                rfileEDS.CERTIFICATE_OWNER = ValidateLength(rfe.Certificate, REF_FILE_EDS_Helper.CERTIFICATE_OWNER_MAX_LENGTH, "Владелец сертификата");
                rfileEDS.ISN_SIGN_KIND = (int?)rfe.KindID;
                rfileEDS.SIGN_TEXT = rfe.Type;
                rfileEDS.SIGNING_DATE = rfe.Date;
                rfileEDS.DUE_PERSON = duePerson;
                // The signature is recorded as added by the current work-context user, whose ID is
                // converted to a number.
                rfileEDS.ISN_USER = Convert.ToInt64(WorkContext.Current.UserID);
            }
        }

        /// <summary>
        /// Applies a security level to one file. An unknown level logs collision 27 and clears
        /// ACCESS_MODE. With CB functions on, a confidential file level on a document whose own
        /// level is not confidential raises collision 64 with mustThrow set.
        /// </summary>
        private void RegisterFileAccess(Access access, REF_FILE_Entity file, bool validateSecure = false)
        {
            if (access == null) return;

            var security = GetClassif<SECURITY_CL_Entity>(access.UID, access.Name);
            if (security == null)
            {
                file.ACCESS_MODE = null;
                Collision(27, access.Name, false);
            }
            else
            {
                if (_isCB && validateSecure && security.CONFIDENTIONAL == 1 && (_prjRcHelper.PrjRc.SECURITY_CL_Ref == null || _prjRcHelper.PrjRc.SECURITY_CL_Ref.Entity?.CONFIDENTIONAL != 1))
                    Collision(64, string.Empty, true);

                file.SECURLEVEL = security.ISN_LCLASSIF;

                // ACCESS_MODE is nullable, so a file with no mode (null < 4 is false) is not
                // raised to 4; only a set mode below 4 is raised.
                if (security.CONFIDENTIONAL == 1 && file.ACCESS_MODE < 4)
                    file.ACCESS_MODE = 4; // для файла из грифа секретности ограничения устанавливаются "Против удаления" и "Против изменения"
            }
        }

        private void RegisterFileRestriction(Restriction restriction, REF_FILE_Entity file)
        {
            if (restriction == null) return;

            int accessMode = restriction.Data;
            // Only the values 1, 2 and 4 are produced: Data 5 gives 4, Data 3 gives 2, and Data 1,
            // 0 or a negative value gives 1.
            file.ACCESS_MODE = accessMode > 3 ? 4 : accessMode > 1 ? 2 : 1;

            //ограничения:
            //Нет ограничений = 1
            //Против редактирования =2
            //Против удаления = 3
            //Против удаления и редактирования = 4
        }

        /// <summary>
        /// Marks one file as the main file. The first description matching the PDF pattern wins,
        /// otherwise the first matching the DOCX pattern. CB patterns are used when CB functions
        /// are on, and nothing is changed when no file matches.
        /// </summary>
        private void RegisterFilesType()
        {
            var files = _prjRcHelper.PrjRc.REF_FILE_List;
            if (files.Any())
            {
                var mainFile = _isCB ? files.FirstOrDefault(f => RefFileHelper.MAIN_FILE_PDF_CB.IsMatch(f.DESCRIPTION)) : files.FirstOrDefault(f => RefFileHelper.MAIN_FILE_PDF.IsMatch(f.DESCRIPTION));
                if (mainFile != null)
                {
                    mainFile.ISN_FILE_TYPE = (long)REF_FILE_TYPE.MAIN;
                    return;
                }

                mainFile = _isCB ? files.FirstOrDefault(f => RefFileHelper.MAIN_FILE_DOCX_CB.IsMatch(f.DESCRIPTION)) : files.FirstOrDefault(f => RefFileHelper.MAIN_FILE_DOCX.IsMatch(f.DESCRIPTION));
                if (mainFile != null)
                {
                    mainFile.ISN_FILE_TYPE = (long)REF_FILE_TYPE.MAIN;
                    return;
                }
            }
        }

        private void RegisterDocumentWriter()
        {
            // Writers are added only as a note line, and only when the config mode is not None and
            // the document names at least one writer.
            if (_config.Project.Executor.Use == ProjectExecutorUse.None || _mainDocument.Writer.Count == 0)
                return;

            AppendNote(FormatProjectWriters("Исполнитель проекта документа:", _mainDocument.Writer, _config.Project.Executor.Use));
        }

        /// <summary>
        /// Copies additional fields whose name and type both match a group attribute description,
        /// ignoring case, and whose value passes validation. Each field that fails is logged as
        /// collision 30 and skipped. Values go into the record's first attribute-value row.
        /// </summary>
        private void RegisterAdditionalField()
        {
            if (!_config.Project.AdditionalField.Use) return;

            var ardList = _docGroup.GetARDescriptList();
            if (ardList.Count == 0) return;

            var arValue = _prjRcHelper.PrjRc.AR_PRJ_VALUE_List.First();

            _mainDocument.AdditionalField.ForEach(additionalField =>
            {
                var ard = ardList
                    .Where(ard => string.Compare(ard.UI_NAME, additionalField.Name, true) == 0 && string.Compare(ard.AR_TYPE, additionalField.Type.ToString(), true) == 0)
                    .FirstOrDefault();

                if (ard == null || !IsValidArValue(ard, additionalField.Value))
                {
                    Collision(30, additionalField.Name, false);
                    return;
                }

                arValue.SetVal(ard.API_NAME, additionalField.Value);
            });
        }

        private void RegisterLinks()
        {
            // Passes all documents of the message, the sender organization and the link config to
            // the base link logic, with the record's Append_REF_LINK as the callback that adds
            // each link.
            RegisterLinks(
                _documentInfo.DocumentList.Document,
                _documentInfo.Header.Sender.Contact.Organization,
                _config.Project.Link,
                _prjRcHelper.Append_REF_LINK);
        }

        private void RegisterExpansion()
        {
            // Every registered expansion extension gets the whole message and the record, after
            // all standard sections are filled and before the note is finalized and the record
            // saved.
            IEnumerable<IExpansionExtension> extensions = ExtensionManager.Instance.Get<IExpansionExtension>();
            foreach (var extension in extensions)
            {
                extension.FillProject(_documentInfo, _prjRcHelper.PrjRc);
            }
        }

        private void RegisterExpansionAddresse(DocumentInfo passport, Addressee addressee, PRJ_REF_SEND_Entity refSend)
        {
            // Called once per addressee that was not skipped, with the sending entry created for
            // it.
            IEnumerable<IExpansionExtension> extensions = ExtensionManager.Instance.Get<IExpansionExtension>();
            foreach (var extension in extensions)
            {
                extension.FillProjectAddressee(passport, addressee, refSend);
            }
        }

        /// <summary>
        /// Null-safe overload: a missing organization reference counts as not the owner.
        /// </summary>
        private bool IsOwnerOrganization(ORGANIZ_CL_Ref organizRef) => organizRef != null && base.IsOwnerOrganization(organizRef.DUE);

        // Путь к файлу ресурса внутри каталога сообщения
        private string GetMessageFilePath(string uniqueName)
        {
            // The resolved path must stay inside the message folder. For example, a name like
            // ../x.pdf gives a relative path starting with "..", which raises collision 11 with
            // mustThrow set. An empty folder is treated as the current directory.
            var fileUniqueName = Path.Combine(_messageDirectory, uniqueName);
            var baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(_messageDirectory) ? "." : _messageDirectory);
            var relative = Path.GetRelativePath(baseDirectory, Path.GetFullPath(fileUniqueName));
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
                Collision(11, "Файл не найден: " + fileUniqueName, true);
            return fileUniqueName;
        }

        #endregion

        /// <summary>
        /// The handler is cast to SevCollisionHandler, so a handler of any other type makes the
        /// cast throw InvalidCastException.
        /// </summary>
        protected int Collision(int code, string info, bool mustThrow) => ((SevCollisionHandler)CollisionHandler).Collision(code, info, mustThrow);

        /// <summary>
        /// Text of all collisions logged so far; Register attaches it as a file when it is not
        /// empty.
        /// </summary>
        protected StringBuilder CollisionLog => CollisionHandler.CollisionLog;
    }
}
