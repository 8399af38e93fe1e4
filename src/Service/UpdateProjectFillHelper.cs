/*
 * Applies a received SEV message to an existing project card (PRJ_RC). It adds visa and sign rows
 * for the main document's approvals that the project does not have yet, and updates rows already
 * linked to an approval UID. It also attaches the approvers' files with their electronic
 * signatures, access mode and security level, and lets every registered expansion extension fill
 * extra project data. The constructor loads the project for edit and takes a snapshot of the
 * message directory. Update is the entry point: it checks the project state, registers approvals
 * and expansions, then saves the collected changes in one batch. Errors go through Collision,
 * which logs them and throws when asked, so a throwing collision stops the whole update.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Extensions;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo96.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Обработчик получения документа <see cref="DocumentType.UpdateProject"/>.
    /// </summary>
    class UpdateProjectFillHelper : BaseImportHelper
    {
		/// <summary>
		/// Set in the constructor from the CB_FUNCTIONS system option.
		/// </summary>
		private bool _isCB;

		/// <summary>
		/// When true, ValidateString truncates over-long text with CutString instead of passing it
		/// to ValidateLength.
		/// </summary>
		private bool _isManualUpdate;
		/// <summary>
		/// Receiving collision code; Collision uses it to decide whether messages get the
		/// repeated-receipt prefix.
		/// </summary>
		private int _collisionCode;
		/// <summary>
		/// Holds the project loaded for edit and the Changes batch; new visa/sign rows, files and
		/// signatures are appended through it and written only in Update.
		/// </summary>
		private PRJ_RC_Helper _prjRcHelper;
		/// <summary>
		/// Seeded in the constructor with the project's current files, converted by GetFileItem.
		/// </summary>
		private DGFileConstraintHelper _fileConstraintHelper;
		/// <summary>
		/// Its header supplies the resource list that maps file UIDs to names in the message
		/// directory, and the message time stored per file.
		/// </summary>
		private DocumentInfo _documentInfo;
		/// <summary>
		/// The single document in the message flagged MainDocument; its Approval list drives
		/// registration.
		/// </summary>
		private Document _mainDocument;
        private ProjectReceiveRuleConfig _config;
		private SevDocumentUpdateResult _result;
		private DirectoryInfo _messageDirectory;
		/// <summary>
		/// Directory listing taken once at construction; files are matched against resource names
		/// without regard to case.
		/// </summary>
		private FileInfo[] _messageFiles;

		/// <summary>
		/// Создает экземпляр обработчика обновления проекта.
		/// </summary>
		/// <param name="prjID">ISN_PRJ существующего проекта.</param>
		/// <param name="documentInfo">Параметры документа-основания.</param>
		/// <param name="config">Параметры обработки проекта.</param>
		/// <param name="messageDirectory">Каталог сообщения.</param>
		/// <param name="owner">Принимающее подразделение.</param>
		/// <param name="senderRef">Направивший организация.</param>
		/// <param name="isManualUpdate">Признак сверки вручную.</param>
		/// <param name="collisionCode">Код коллизии получения.</param>
		internal UpdateProjectFillHelper(long prjID, DocumentInfo documentInfo, ProjectReceiveRuleConfig config, string messageDirectory, DEPARTMENT_Entity owner, ORGANIZ_CL_Ref senderRef, bool isManualUpdate, int collisionCode)
            : base(config.Contact, owner)
		{
			// Refreshes the current user context before its USER_CL is read into the project
			// helper below.
			UserContext.Current.ReLoad();

            // Проект всегда создается в коллективной организации.
            AllParticipantsAreCollectiveOrganization = true;
			_isManualUpdate = isManualUpdate;
			// DocumentList must contain exactly one document flagged MainDocument, or the Single
			// call below throws.
			_documentInfo = documentInfo;

			_collisionCode = collisionCode;

			// Документ создается на основании документа-основания.
			_mainDocument = documentInfo.DocumentList.Document.Single(d => d.MainDocument);

            _senderOrganizationRef = senderRef;

            // The project is loaded for edit by ISN_PRJ, and all later appends go through this
            // helper's Changes so they can be saved together.
            _prjRcHelper = new PRJ_RC_Helper
            {
                Changes = new Changes(),
                PrjRc = EntityHelper.LoadForEdit<PRJ_RC_Entity>(new PRJ_RC_Ref(prjID)),
				User = UserContext.Current.USER_CL,
				ViewContext = DOC_RCSaveContext.Current
			};
            _config = config;
            _messageDirectory = new DirectoryInfo(messageDirectory);
            // Snapshot of the files present now; files added to the directory later are not seen
            // by RegisterFiles or RegisterFileEDS.
            _messageFiles = _messageDirectory.GetFiles();

            _fileConstraintHelper = new DGFileConstraintHelper
            {
				Category = "PRJ_RC",
                DueDocGroup = _prjRcHelper.PrjRc.DUE_DOCGROUP,
                SourceList = GetFileItem(_prjRcHelper.PrjRc.REF_FILE_List)
			};

			// State stays at its default until Update sets it.
			_result = new SevDocumentUpdateResult();
			_isCB = SysContext.Current.SYS_PARMS.IsOptionAvailable("CB_FUNCTIONS");
		}

		/// <summary>
		/// Обновляет проект по полученному сообщению.
		/// </summary>
		/// <param name="approvalUIDs">Список UID обработанных визирований/подписаний.</param>
		/// <returns>Результат обработки.</returns>
		internal SevDocumentUpdateResult Update(List<string> approvalUIDs)
        {
            // Only the current version of the project card can be updated; otherwise collision 51
            // throws and nothing is saved.
            if (_prjRcHelper.PrjRc.CURRENT_FLAG != 1)
                Collision(51, "РКПД не является текущей версией.", true);

            // Stages above 4 (5 to 9 in GetPrjStageInfo) block the update. For example, stage 5
            // throws with the text of stage "Подписан".
            if (_prjRcHelper.PrjRc.PRJ_STAGE > 4)
                Collision(51, string.Format("Добавление визажистов/подписантов РКПД из полученного сообщения СЭВ невозможно, т.к. статус РКПД {0}.", GetPrjStageInfo(_prjRcHelper.PrjRc.PRJ_STAGE)), true);

			// Returns true when at least one visa/sign row was added or changed. RegisterExpansion
			// runs after it either way and fills the loaded project.
			var createApproval = RegisterApproval(approvalUIDs);
			RegisterExpansion();
			// State is None exactly when createApproval is false. Otherwise it is Partial if any
			// collision was logged without throwing (such as a duplicate approver, 56) and Full if
			// none was.
			_result.State = !createApproval ? SevDocumentUpdateState.None
				: CollisionHandler.CollisionLog.Length > 0 ? SevDocumentUpdateState.Partial : SevDocumentUpdateState.Full;

            // Сохраняем, если что-то зарегистрировано или при обработке были ошибки.
            if (createApproval || _result.State != SevDocumentUpdateState.None)
            {
                // Сохраняем все изменения.
                _prjRcHelper.Changes.Put(_prjRcHelper.PrjRc);
                // Changes are saved in one call, so nothing is written when nothing was registered.
                _prjRcHelper.Changes.Save();
            }
			// Because State is None only when nothing was registered, the save above runs only
			// when createApproval is true, together with whatever RegisterExpansion set on the
			// project.
			return _result;
        }

		/// <summary>
		/// Регистрирует визирование/подписание в проекте
		/// </summary>
		/// <param name="approvalUIDs"></param>
		/// <returns></returns>
		protected bool RegisterApproval(List<string> approvalUIDs)
		{
			// Counts rows both added and changed; only whether it ends above zero matters to the
			// caller.
			int countApproval = 0;
			var approvalForUpdate = new List<Approval>();

            ReceiveVisaSignOptions visaOptions = _config.Project.Visa;
            ReceiveVisaSignOptions signOptions = _config.Project.Sign;
            foreach (var approval in _mainDocument.Approval)
			{
                // Sign approvals use the Sign options; every other kind uses the Visa options.
                ReceiveVisaSignOptions options = approval.Kind == ApprovalKind.Sign ? 
                    signOptions : visaOptions;
				// An approval UID not yet linked to a row of this project is new. New approvals
				// are accepted when Use is All or None, or Use is Extraction and the contact
				// belongs to the owner.
				if (GetApprovalRefByUID(approval.UID) == null)
				{
					//визирование/подписание, полученное в сообщении, в проекте нет
					if (options.Use == VisaSignUse.All || options.Use == VisaSignUse.None || 
                        options.Use == VisaSignUse.Extraction && IsOwnerContact(approval.Contact))
					{
						var regApp = RegisterApproval(approval);
						if (regApp != null)
						{
							countApproval++;
							// A new UID is reported to the caller only when a row was actually
							// created; duplicates and skipped foreign approvals are not.
							approvalUIDs.Add(approval.UID);
						}
					}
				}
				else
				{
					// визирование/подписание для обновления(может содержать изменения).
					approvalForUpdate.Add(approval);
					// Existing UIDs are reported whether or not the update below changes anything.
					approvalUIDs.Add(approval.UID);
				}
			}

			// Existing rows are updated in a second pass, after every new approval has been
			// appended.
			foreach (var approval in approvalForUpdate)
			{
				var updApp = UpdateApproval(approval);
				if (updApp != null)
				{
					countApproval++;
				}
			}

			// True when at least one row was added, or one existing row reported a change.
			return countApproval > 0;
		}

		/// <summary>
		/// добавление визирования/подписания документу на основании сообщения
		/// </summary>
		/// <param name="a"></param>
		protected PRJ_VISA_SIGN_Entity RegisterApproval(Approval a)
		{
            // Option selection mirrors the caller: Sign uses Sign options, anything else uses
            // Visa.
            ReceiveVisaSignOptions options = a.Kind == ApprovalKind.Sign ? 
                _config.Project.Sign : _config.Project.Visa;

			DEPARTMENT_Entity depPerson = null;
			DEPARTMENT_Ref depVisa = null;

			// Визирующий/Подписывающий
			var xContact = a.Contact;

			// An unknown organization throws collision 45, so orgRef is non-null from here on.
			var orgRef = GetOrganization(xContact);
			if (orgRef == null)
			{
				Collision(45, FormatContact(xContact), true);
			}

			var depBranch = ClassifHelper.GetDepartmentLinkFromOrganization(orgRef.DUE);
			// For the owner's organization the approver must resolve to a person inside the
			// organization's department branch. Without an official person, the configured
			// representative is used, and it must be in that branch and not deleted.
			if (IsOwnerOrganization(orgRef.DUE))
            {
                if (xContact.OfficialPerson == null)
				{
					//к контакту звена сэв не привязывалось лицо
					depPerson = new DEPARTMENT_Ref(_config.RegistrationParams.RepresentativePerson).Entity;

					if (!IsDepartmentInBranch(depBranch, depPerson) || depPerson.DELETED == 1)
					{
						Collision(45, null, true);
					}
				}
				else
				{
					//визирующий/подписывающий - лицо сэв
					depPerson = GetOfficialPerson(xContact, depBranch);
					if (depPerson == null)
					{
						// сэв - лицо не найдено.
						Collision(45, FormatContact(xContact), true);
					}
				}
			}
			else
			{
                // Under Extraction, approvals from other organizations return null without a
                // collision, so they are neither counted nor reported.
                if (options.Use == VisaSignUse.Extraction)
                {
                    // визирование/подписание от других организаций не принимается
                    return null;
                }
                // визирование/подписание от другой организации сохраняется через ее контакт
                depPerson = ClassifHelper.Contact2Department(GetContact(orgRef, xContact)).Entity;
			}

            // Визирующий/Подписывающий, от имени которого получено визирование/подписание
			var xParentContact = a.ParentContact;
            // The on-behalf-of person (depVisa) is resolved only when Use is None; in every other
            // mode it stays null.
            if (xParentContact != null && options.Use == VisaSignUse.None)
            {
                var orgParentRef = GetOrganization(xParentContact);
                if (orgParentRef == null)
                {
                    // An unknown parent organization is logged without throwing, so the row is
                    // still created with no on-behalf person.
                    Collision(46, FormatContact(xParentContact), false);
                }
                else if (IsOwnerOrganization(orgParentRef.DUE))
                {
                    var depParentBranch = ClassifHelper.GetDepartmentLinkFromOrganization(orgParentRef.DUE);
                    if (xParentContact.OfficialPerson == null)
                    {
                        depVisa = new DEPARTMENT_Ref(_config.RegistrationParams.RepresentativePerson);
                        // The representative person has to sit inside the parent contact's branch.
                        if (!IsDepartmentInBranch(depParentBranch, depVisa.Entity))
                        {
                            // Unlike the approver's check above, the representative's DELETED flag
                            // is not checked here.
                            Collision(46, null, true);
                        }
                    }
                    else
                    {
                        var depParentPerson = GetOfficialPerson(xParentContact, depParentBranch);
                        if (depParentPerson == null)
                        {
                            // A missing parent official person is logged without throwing, and
                            // depVisa stays null.
                            Collision(46, FormatContact(xParentContact), false);
                        }
                        else
                        {
                            depVisa = depParentPerson.Ref;
                        }
                    }
                }
                else
                {
                    depVisa = ClassifHelper.Contact2Department(GetContact(orgParentRef, xParentContact));
                }
            }

            // Rows are unique per approver DUE: a second approval from the same person logs
            // collision 56 and returns null, so it adds no row.
            if (_prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Exists(pvs => pvs.DUE_PERSON == depPerson.DUE))
            {
                // визирующий/Подписывающий уже есть
                Collision(56, FormatDoubleVS(depPerson.CLASSIF_NAME, (int)a.Kind), false);
                return null;
            }

            // The approval kind is stored as its integer value in the new row.
            var pvsEntity = _prjRcHelper.Append_PRJ_VISA_SIGN(depPerson.Ref, depVisa, (int)a.Kind);

            RegisterApprovalContent(a, pvsEntity, options);

            if (options.SendOptions.Send)
            {
                // Deadlines are applied only for approvers from the owner's organization, and only
                // when the message carries a term date.
                if (a.TermDate.HasValue && IsOwnerOrganization(orgRef.DUE))
                {
                    // При условии, что срок визирования будет больше даты проекта
                    if (a.TermDate > _prjRcHelper.PrjRc.PRJ_DATE)
                    {
                        pvsEntity.TERM_DATE = a.TermDate;
                    }
                    else
                    {
                        Collision(59, string.Format("{0} > {1}", a.TermDate, _prjRcHelper.PrjRc.PRJ_DATE), false);
                        pvsEntity.TERM = options.SendOptions.Term;
                        pvsEntity.TERM_FLAG = (int)options.SendOptions.TermFlag;
                    }

                    // Queues the row after the others: the wait flag is one more than the highest
                    // in the project's list. For example, if the highest is 2, the row gets 3.
                    pvsEntity.WAIT_FLAG = _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Max(vs => vs.WAIT_FLAG) + 1;
                    pvsEntity.WEIGHT_SND = 1;
                }
            }

            if (options.Content.File.Use)
            {
                // Files are attached with the approver's DUE, so RegisterFiles checks them under
                // the PRJ_VISA_SIGN category.
                RegisterFiles(a.File, depPerson.DUE);
            }

            // Links the message UID to the new row, which is how GetApprovalRefByUID finds it in
            // later messages.
            AssociationHelper.AssignUID(pvsEntity.Ref.GetEntityName(), pvsEntity.ISN_PRJ_VISA_SIGN, a.UID, _ownerOrganizationRef.DUE);

			return pvsEntity;
		}

		/// <summary>
		/// обновление визирования/подписания
		/// </summary>
		/// <param name="app"></param>
		/// <returns>Строка визирования/подписания, если что-то изменилось, иначе null.</returns>
		protected PRJ_VISA_SIGN_Entity UpdateApproval(Approval app)
		{
			ReceiveVisaSignOptions options = app.Kind == ApprovalKind.Sign ? _config.Project.Sign : _config.Project.Visa;
			// The caller passes only approvals whose UID resolved to a row of this project, so the
			// Single below finds it.
			var approvalRef = GetApprovalRefByUID(app.UID);
			var pvsEntity = _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Single(pvs => pvs.Ref.SameAs(approvalRef));
			// Result date, type and text are rewritten from the message; unchanged values are
			// meant to leave the entity unchanged.
			RegisterApprovalContent(app, pvsEntity, options);
			// A deadline is taken as RegisterApproval takes it; one not after the project date
			// leaves the row's term as it is.
			if (options.SendOptions.Send && app.TermDate > _prjRcHelper.PrjRc.PRJ_DATE && IsOwnerOrganization(GetOrganization(app.Contact).DUE))
			{
				pvsEntity.TERM_DATE = app.TermDate;
			}
			// Only rows whose entity state became Changed count as updated.
			return pvsEntity._State == EntityStateEnum.Changed ? pvsEntity : null;
		}

		/// <summary>
		/// Результат визирования/подписания из сообщения: дата, вид и текст.
		/// </summary>
		private void RegisterApprovalContent(Approval a, PRJ_VISA_SIGN_Entity pvsEntity, ReceiveVisaSignOptions options)
		{
            // With Content.Use off, the row's result fields are left as they are.
            if (options.Content.Use)
            {
                // Date and visa/sign type are set only when the message has a sign date; the text
                // below is set either way.
                if (a.SignDate.HasValue)
                {
                    pvsEntity.REP_DATE = a.SignDate.Value;

                    if (a.Kind == ApprovalKind.Visa)
                    {
                        // The visa type is looked up by the name in MainInfo. A missing entry
                        // throws collision 47, so visaType is non-null on the next line.
                        VISA_TYPE_CL_Entity visaType = GetClassif<VISA_TYPE_CL_Entity>(null, a.MainInfo);
                        if (visaType == null)
                        {
                            // классификатора с таким именем нет
                            Collision(47, a.MainInfo, true);
                        }
                        pvsEntity.ISN_VISA_TYPE = visaType.ISN_LCLASSIF;
                    }
                    else
                    {
                        // The sign type is looked up twice by the same name. A missing type throws
                        // collision 48 before the assignment.
                        if (!GetSignType(a.MainInfo).HasValue)
                        {
                            // классификатора с таким именем нет
                            Collision(48, a.MainInfo, true);
                        }
                        pvsEntity.SIGN_TYPE = GetSignType(a.MainInfo);
                    }
                }

                // AddInfo is checked against the 2000-character limit of the result text.
                pvsEntity.REP_TEXT = ValidateLength(a.AddInfo, 2000, "Доп. информация о визировании/подписании проекта");
            }
		}

		/// <summary>
		/// добавление файла в проект
		/// </summary>
		/// <param name="fileList">список файлов</param>
		/// <param name="duePerson">DUE визирующего/подписывающего</param>
		private void RegisterFiles(List<DeloFile> fileList, string duePerson)
        {
            ReceiveProjectFileOptions fileOptions = _config.Project.FileOptions;
            // A fresh constraint helper is built per call from the project's current files. The
            // category depends on whether a person DUE is given, and here it always is.
            var fileConstraintHelper = new DGFileConstraintHelper
            {
				Category = string.IsNullOrEmpty(duePerson) ? "PRJ_RC" : "PRJ_VISA_SIGN",
                DueDocGroup = _prjRcHelper.PrjRc.DUE_DOCGROUP,
                SourceList = _prjRcHelper.PrjRc.REF_FILE_List.Select(rf => new FileItem
			    {
				    Isn = rf.ISN_REF_FILE,
				    isNew = false,
				    Name = rf.DESCRIPTION,
				    Size = rf.FILESIZE
			    }).ToList()
            };

			foreach (var XSDFile in fileList)
			{
				// Each message file points to a header resource by ResourceID; that resource's
				// UniqueName is the file name in the message directory.
				var resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == XSDFile.ResourceID);
				var messageFile = _messageFiles.FirstOrDefault(mf => string.Compare(mf.Name, resource.UniqueName, true) == 0);
				if (messageFile == null)
				{
                    // A referenced file missing from the directory throws collision 11.
                    Collision(11, "Файл не найден: " + Path.Combine(_messageDirectory.FullName, resource.UniqueName), true);
				}

				// The candidate's Isn is the hash of the file UID, and its size is converted with
				// CalculateRefFileSize for the group constraint check.
				var fItem = new FileItem
				{
					Isn = XSDFile.UID.GetHashCode(),
					Name = messageFile.Name,
					isNew = true,
                    Size = Briraria.Delo96.Api.RefFileHelper.CalculateRefFileSize(messageFile.Length)
				};

				// Files the document group constraints reject are skipped silently, together with
				// their signatures and access data.
				if (fileConstraintHelper.AppendItem(fItem))
				{
                    var refFileEntity = _prjRcHelper.Append_REF_FILE(messageFile.Name, duePerson);
                    Briraria.Delo96.Api.RefFileHelper.SetContents(refFileEntity, messageFile.FullName);
					refFileEntity.DESCRIPTION = ValidateLength(XSDFile.Description, 255, "Описание файла");

					var keyFile = string.Format(ObjectSendTimePrefix, "REF_FILE", refFileEntity.ISN_REF_FILE);
					// Both the file's eTag and its UID are linked to the new file row under the
					// owner organization.
					AssociationHelper.AssignUID("REF_FILE.ETAG", refFileEntity.ISN_REF_FILE, XSDFile.eTag, _ownerOrganizationRef.DUE);
					AssociationHelper.AssignUID(refFileEntity.Ref.GetEntityName(), refFileEntity.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);
					// Stores the message header time under the per-file send-time key built from
					// ObjectSendTimePrefix.
					CUSTOM_STORAGE_Helper.Save(keyFile, Enumerable.Repeat(_documentInfo.Header.Time.ToString(), 1), 128, refFileEntity.ISN_REF_FILE.ToString());

					RegisterFileEDS(XSDFile, refFileEntity, _prjRcHelper);
					RegisterFileRestriction(XSDFile.Restriction, refFileEntity);

					// Restriction runs before Access, so a confidential security level can still
					// raise the mode that Restriction set.
					RegisterFileAccess(XSDFile.Access, refFileEntity, false);
				}
			}
		}

		/// <summary>
		/// Регистрирует Access у файла, используя классификатор "Гриф секретности".
		/// </summary>
		/// <param name="access">Классификатор.</param>
		/// <param name="file">Файл.</param>
		/// <param name="validateAccess">Признак необходимости проверить файл на доступ в соответствии с санкционированным доступом, присланным в сообщении</param>
		private void RegisterFileAccess(Access access, REF_FILE_Entity file, bool validateAccess = false)
		{
			// Without Access data the file keeps its security level and access mode.
			if (access == null)
			{
				AppTrace.Info("Access отсутствует");
				return;
			}

			// для гриф-секретности используется классификатор SECURITY_CL
			var securityCl = GetClassif<SECURITY_CL_Entity>(access.UID, access.Name);
			// An unknown security classifier is logged as 27 without throwing, and the file is
			// left unchanged.
			if (securityCl == null)
			{
				Collision(27, access.Name, false);
				return;
			}

			file.SECURLEVEL = securityCl.ISN_LCLASSIF;

			// Если гриф конфиденциальный, повышаем режим доступа файла
			if (securityCl.CONFIDENTIONAL == (int)TRI_STATE.On)
			{
				// Confidential levels raise the access mode to at least 4 and never lower it. For
				// example, 2 becomes 4, and 4 stays 4.
				if (file.ACCESS_MODE < 4)
					file.ACCESS_MODE = 4;
			}
		}

		/// <summary>
		/// Регистрирует Restriction у файла, используя поле <see cref="Restriction.Data"/>.
		/// </summary>
		/// <param name="restriction">Ограничения доступа.</param>
		/// <param name="file">Файл.</param>
		private void RegisterFileRestriction(Restriction restriction, REF_FILE_Entity file)
		{
			if (restriction == null)
				return;

			var value = restriction.Data;
			// Maps Data to three modes: above 3 gives 4, 2 or 3 gives 2, and anything else (0, 1
			// or negative) gives 1. For example, Data 3 gives mode 2.
			file.ACCESS_MODE = value > 3 ? 4 : value > 1 ? 2 : 1;
		}

		/// <summary>
		/// добавление электронной подписи к файлу
		/// </summary>
		/// <param name="XSDFile"></param>
		/// <param name="refFileEntity"></param>
		/// <param name="fileHelper"></param>
		private void RegisterFileEDS(DeloFile XSDFile, REF_FILE_Entity refFileEntity, IFileHelper fileHelper)
		{
			// Each EDS entry becomes a signature record under the file, with its content read from
			// the resource-named file in the message directory.
			foreach (var rfe in XSDFile.EDS)
			{
				var edsResource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == rfe.ResourceID);
				var messageFile = _messageFiles.FirstOrDefault(mf => string.Compare(mf.Name, edsResource.UniqueName, true) == 0);
				if (messageFile == null)
				{
					Collision(11, "Файл не найден: " + Path.Combine(_messageDirectory.FullName, edsResource.UniqueName), true);
				}

				// определим подразделение подписавшего по контакту подписи
				string dueContact = null;
				// The signer's department is resolved only when the whole contact chain is present
				// and the organization is known by UID. Otherwise DUE_PERSON stays null.
				if (rfe.EDSContact != null && rfe.EDSContact.Contact != null && rfe.EDSContact.Contact.Organization != null)
				{
					var org = AssociationHelper.Entity<ORGANIZ_CL_Entity>(rfe.EDSContact.Contact.Organization.UID, null);
					if (org != null)
					{
						var contactRef = GetContact(org.Ref, rfe.EDSContact.Contact);
						if (contactRef != null && contactRef.Entity != null)
						{
							dueContact = ClassifHelper.Contact2Department(contactRef).DUE;
						}
					}
				}

				var refEDSEntity = fileHelper.Append_REF_FILE_EDS(refFileEntity.Ref);
				Briraria.Delo96.Api.RefFileHelper.SetContents(refEDSEntity, messageFile.FullName);

				// Only the owner text is kept from the certificate; no certificate record is
				// linked.
				refEDSEntity.ID_CERTIFICATE = null;
				refEDSEntity.CERTIFICATE_OWNER = ValidateLength(rfe.Certificate, REF_FILE_EDS_Helper.CERTIFICATE_OWNER_MAX_LENGTH, "Владелец сертификата");
				// A missing KindID is stored as 0.
				refEDSEntity.ISN_SIGN_KIND = (long)rfe.KindID.GetValueOrDefault();
				refEDSEntity.SIGN_TEXT = rfe.Type;
				refEDSEntity.SIGNING_DATE = rfe.Date;
				refEDSEntity.DUE_PERSON = dueContact;
				// The record is attributed to the user of the current work context.
				refEDSEntity.ISN_USER = Convert.ToInt64(WorkContext.Current.UserID);
			}
		}

		/// <summary>
		/// Конвертирует коллекцию файлов из контекста Delo96.Api в контекст компонента Sev для дальнейшей их обработки через FileConstraintHelper.
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		protected List<FileItem> GetFileItem(IEnumerable<REF_FILE_Entity> source)
		{
			// Existing files become non-new items keyed by ISN_REF_FILE, with DESCRIPTION used as
			// the name.
			return source.Select(rf => new FileItem
			{
				Isn = rf.ISN_REF_FILE,
				isNew = false,
				Name = rf.DESCRIPTION,
				Size = rf.FILESIZE
			}).ToList();
		}

		/// <summary>
		/// Among the rows linked to the UID, returns the one that belongs to this project, or null
		/// if none does; SingleOrDefault throws if several do.
		/// </summary>
		protected PRJ_VISA_SIGN_Ref GetApprovalRefByUID(string UID)
		{
			return AssociationHelper.VisaSignRef(UID)
				.SingleOrDefault(refa => _prjRcHelper.PrjRc.PRJ_VISA_SIGN_List.Any(res => res.Ref.SameAs(refa)));
		}

		/// <summary>
		/// Регистрирует расширения данных, получаемые через расширения.
		/// </summary>
		private void RegisterExpansion()
		{
			// Each registered IExpansionExtension gets the whole message and the loaded project,
			// in the order the manager returns them.
			var extensions = ExtensionManager.Instance.Get<IExpansionExtension>();
			foreach (var extension in extensions)
			{
				extension.FillProject(_documentInfo, _prjRcHelper.PrjRc);
			}
		}

		/// <summary>
		/// Получает подразделение, соответствующее контакту организации данного контекста подразделения.
		/// </summary>
		/// <param name="ownerRef">Организация, чей контекст подразделения.</param>
		/// <param name="XSDContact">Контакт организации.</param>
		/// <returns>Подразделение.</returns>
		protected DEPARTMENT_Entity GetDepartment(ORGANIZ_CL_Ref ownerRef, Contact XSDContact)
		{
			// Если в контексте этой организации.
			if (ownerRef.DUE == _ownerOrganizationRef.DUE)
			{
				// Inside the owner's organization the official person is searched in the owner's
				// branch; other organizations are resolved through their contact. Null means
				// neither matched.
				var res = GetOfficialPerson(XSDContact, _ownerBranch);
				if (res != null)
				{
					return res;
				}
			}
			else
			{
				var contactRef = GetContact(ownerRef, XSDContact);
				if (contactRef != null)
				{
					return ClassifHelper.Contact2Department(contactRef).Entity;
				}
			}

			return null;
		}

		#region Ошибки
		/// <summary>
		/// Регистрирует ошибку в документе СЭВ и/или создает исключение.
		/// </summary>
		/// <param name="code">Код ошибки</param>
		/// <param name="info">Дополнительная информация.</param>
		/// <param name="mustThrow">Признак необходимости возбуждения исключения.</param>
		/// <returns>Код ошибки</returns>
		private int Collision(int code, string info, bool mustThrow)
		{
			// Repeated-receipt codes (plain, or rejected by department or by user) prefix each
			// message; any other code adds no prefix.
			string prefix = _collisionCode == (int)SevCollisionCode.SecondReceiving ||
							_collisionCode == (int)SevCollisionCode.SecondReceivingRejected_DEP ||
							_collisionCode == (int)SevCollisionCode.SecondReceivingRejected_USER
								? "Повторное получение документа по СЭВ"
								: string.Empty;

			// Returns the code from the handler. When mustThrow is true, the handler's exception
			// ends the current operation.
			return ((SevCollisionHandler)CollisionHandler).Collision(code, prefix, info, mustThrow);
		}

		private string ValidateString(string source, int length, string fieldName)
		{
			// Manual updates truncate silently instead of validating.
			return _isManualUpdate ? CutString(source, length) : ValidateLength(source, length, fieldName);
		}

		protected string CutString(string source, int length)
		{
			string result = source;

			// Null or empty input returns an empty string.
			if (string.IsNullOrEmpty(source))
				return string.Empty;

			if (source.Length > length)
			{
				// Keeps the result at exactly the limit: length minus 3 characters plus "...". For
				// example, a limit of 10 on a 12-character string gives 7 characters and "...".
				result = source.Substring(0, length - 3) + "...";
			}
			return result;
		}

		protected string GetPrjStageInfo(int stage)
		{
			// Maps stages 1 to 9 to names for Update's collision text; any other value yields a
			// message containing the raw number.
			switch (stage)
			{
				case 1:
					return "Создан";
				case 2:
					return "На визировании";
				case 3:
					return "Завизирован";
				case 4:
					return "На подписании";
				case 5:
					return "Подписан";
				case 6:
					return "Не подписан";
				case 7:
					return "На регистрации";
				case 8:
					return "На регистрации (с удалением)";
				case 9:
					return "Зарегистрирован";
				default:
					return string.Format("Статус РКПД не поддерживается, PRJ_STAGE = {0}.", stage);
			}
		}
		#endregion
	}
}
