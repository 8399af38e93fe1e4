/*
 * Builds a new registration card from an exchange passport. Register picks the single main
 * document, refuses a repeat receipt and fills the card fields. It then runs the Register steps
 * that add receivers, correspondents, rubrics, files, links, accompanying documents, the folder
 * item, the plan date and the tasks. The steps build the card through one DOC_RC_Helper whose
 * Changes set is saved once near the end; after that the card, its resolutions and its files are
 * tied to passport UIDs through AssociationHelper. Problems go through Collision, which adds the
 * repeat-receipt prefix and passes the code to the exchange collision handler. The main document
 * and the resolution map are set inside Register, so the other steps rely on being called from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.Exceptions;
using Briraria.Delo.Sev.Extensions;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo96.Api.Extensions;

namespace Briraria.Delo.Sev.Service
{
	/// <summary>
	/// Регистратор документа по СЭВ
	/// </summary>
	internal class DocumentRegistrationFillHelper : BaseImportHelper
	{
		/// <summary>
		/// True when the CB_FUNCTIONS option is on; it switches the main-file patterns and enables
		/// the confidentiality check in RegisterFileAccess.
		/// </summary>
		protected bool _isCB;

		/// <summary>
		/// Parsed passport: a header with sender, recipients, resources and time, then the document
		/// list and the task list.
		/// </summary>
		protected DocumentInfo _documentInfo;

		/// <summary>
		/// The passport document flagged as main; assigned at the start of Register and read by the
		/// steps that follow it.
		/// </summary>
		protected Document _mainDocument;

		/// <summary>
		/// Document group of the card, loaded once from its due code; its RC_TYPE, template and
		/// flags drive several checks.
		/// </summary>
		private readonly DOCGROUP_CL_Entity _docGroup;

		protected readonly DocumentReceiveRuleConfig _config;

		/// <summary>
		/// Single helper for the whole card: card parts built here go into its card and its Changes
		/// set, which Register saves in one call.
		/// </summary>
		protected readonly DOC_RC_Helper _docRcHelper;

		/// <summary>
		/// Folder holding the received message; GetResourceFileName resolves resource names inside
		/// it.
		/// </summary>
		private readonly string _messageDirectory;

		/// <summary>
		/// Каким организациям было предоставлено должностное лицо направившего документ
		/// </summary>
		private readonly Usable<CorrespondentUse> _correspondentUse;

		/// <summary>
		/// Delivery kind written to every registered card; a zero value stops construction.
		/// </summary>
		private readonly long _isnDelivery;

		/// <summary>
		/// Зарегистрированные поручения
		/// </summary>
		protected Dictionary<string, RESOLUTION_Ref> _registeredResolutions;

		/// <summary>
		/// Код конфликта (10, 17 или 19 - корреспонденты будут и там и там; 20 - автоматическая задача поиска корреспондентов не запускается)
		/// </summary>
		private readonly int _collisionCode;
		
		/// <summary>
		/// Checks the target group before any passport data is read. It must be ISHODQ or URLICO
		/// (collision 14), and a template containing {@} needs a COPY_NUMBER_FLAG other than 0
		/// (collision 58); both are raised as must-throw. A zero SEV delivery kind in the system
		/// parameters throws directly.
		/// </summary>
		internal DocumentRegistrationFillHelper(
			DocumentInfo documentInfo,
			string dueDocGroup,
			DocumentReceiveRuleConfig config,
			string messageDirectory,
			DEPARTMENT_Entity owner,
			ORGANIZ_CL_Ref senderRef,
			int collisionCode)
			: base(config.Contact, owner)
		{
			// При регистрации документа поступившего от службы обмена все организации всегда являются коллективными
			AllParticipantsAreCollectiveOrganization = true;

			// The helper is bound to the current work and save contexts with a fresh Changes set,
			// so the entities created later collect there and are written by Changes.Save in
			// Register.
			_docRcHelper = new DOC_RC_Helper(WorkContext.Current, null)
			{
				ViewContext = DOC_RCSaveContext.Current,
				Changes = new Changes()
			};

			this._documentInfo = documentInfo;
			this._collisionCode = collisionCode;

			this._docGroup = new DOCGROUP_CL_Ref(dueDocGroup).Entity;
			if (_docGroup.RC_TYPE != (int)DOC_TYPES.ISHODQ &&
				_docGroup.RC_TYPE != (int)DOC_TYPES.URLICO)
			{
				Collision(14, null, true);
			}

			// Example: a group template containing "{@}" with COPY_NUMBER_FLAG 0 raises collision
			// 58 with the group name; for such groups RegisterFreeNum later fills FREE_NUM.
			if (_docGroup.SHABLON.Contains("{@}") &&
				_docGroup.COPY_NUMBER_FLAG == 0)
			{
				Collision(58, this._docGroup.CLASSIF_NAME, true);
			}

			this._config = config;
			this._messageDirectory = messageDirectory;
			// This setting chooses between sender mode and author mode in
			// RegisterDocumentCorrespondent.
			this._correspondentUse = _config.Document.Correspondent;

			this._isnDelivery = SysContext.Current.SYS_PARMS.SystemParms.SEV_ISN_DELIVERY;
			if (_isnDelivery == 0)
			{
				throw LogicTrace.Err("В системе не задан вид доставки СЭВ.");
			}

			// The sender organization comes from the caller and, together with the owner's due
			// code, keys the SEV associations for this card.
			this._senderOrganizationRef = senderRef;
            _isCB = SysContext.Current.SYS_PARMS.IsOptionAvailable("CB_FUNCTIONS");
		}

		/// <summary>
		/// Осуществляет поиск соответствия и регистрацию документа для входящих в паспорте документов
		/// </summary>
		/// <param name="taskUIDs">Список идентификаторов поручений, зарегистрированных для документа из паспорта</param>
		/// <returns></returns>
		internal long Register(List<string> taskUIDs)
		{
			// Single throws unless exactly one document in the list is flagged MainDocument.
			_mainDocument = _documentInfo.DocumentList.Document.Single(d => d.MainDocument);

		    string dueOwner = _ownerOrganizationRef.DUE;
		    // An existing association for the main document UID with the same owner and sender
		    // means the passport was already registered, so a second card is refused with the
		    // repeat-receipt code.
		    EntityBaseRef docRef = AssociationHelper.Ref<DOC_RC_Entity>(_mainDocument.UID, dueOwner, _senderOrganizationRef.DUE);
            if (docRef != null)
            {
                Collision((int)SevCollisionCode.SecondReceiving, null, true);
            }

            // Card and cabinet are put on the shared save context before the card is created;
            // ToFolder later reads the cabinet through the helper's ViewContext, which is this
            // same context.
            DOC_RCSaveContext.Current.CURRENT_CARD = _config.RegistrationParams.Card;
			DOC_RCSaveContext.Current.CURRENT_CAB = _config.RegistrationParams.Cabinet;
            DOC_RC_Entity docRc = _docRcHelper.Create(_docGroup.Ref);

			// The document date is today without time, while the receipt date keeps the time;
			// RegisterPlanDate counts from DOC_DATE.
			docRc.DOC_DATE = DbDateTime.Now.Date;
			docRc.RECEIPT_DATE = DbDateTime.Now;
			docRc.ISN_DELIVERY = _isnDelivery;
			// Text fields are normalized and length-checked against their column sizes: 2000 for
			// the content and 255 for the composition.
			docRc.ANNOTAT = ValidateLength(NormalizeText(_mainDocument.Annotation), 2000, "Содержание"); //Аннотация == ANNOTAT
			docRc.CONSISTS = ValidateLength(NormalizeText(_mainDocument.Consists), 255, "Состав"); //Состав == CONSIST
			docRc.E_DOCUMENT = (int)_mainDocument.EDocument; //Электронный == E_DOCUMENT
			// The sender's own registration number goes to SENDER_NUM; RegisterFreeNum may copy
			// the same number into FREE_NUM.
			docRc.SENDER_NUM = _mainDocument.RegistrationInfo.Number; //Вх. регистрационный индекс корреспондента == SENDER_NUM
			
			// Only citizen-appeal groups carry the collective and anonymous flags; collective
			// defaults to 0 and is replaced by the passport value when one is given.
			if (_docGroup.RC_TYPE == (int)DOC_TYPES.URLICO)
			{
				docRc.ISCOLLECTIVE = 0; // Коллективное 
			    if (_mainDocument.Collective != null) {
                    docRc.ISCOLLECTIVE = Convert.ToInt32(_mainDocument.Collective);
			    }
				docRc.ANONIM = 0; // Анонимное
			}

			// Notes added by AppendNote here and in later steps stay in _noteBuilder and are
			// written to NOTE once, after all steps have run.
			AppendNote(_mainDocument.Note);

			// Correspondents are registered before RegisterPlanDate, which takes the plan date
			// from the first correspondent's organization.
			RegisterFreeNum(); 
			RegisterDocumentWho();
			RegisterDocumentCorrespondent();

			// The access level is applied only when the receive rule enables it and the passport
			// has one; an unknown level is logged as non-fatal collision 27.
			if (_config.Document.Access.Use && _mainDocument.Access != null) // Уровень допуска
			{
				SECURITY_CL_Entity accessEntity = GetClassif<SECURITY_CL_Entity>(_mainDocument.Access.UID,
																						 _mainDocument.Access.Name);
				if (accessEntity == null)
				{
					Collision(27, _mainDocument.Access.Name, false);
				}
				else
				{
					docRc.SECURLEVEL = accessEntity.ISN_LCLASSIF;
				}
			}

			// Files are added after the card's access level is set, because RegisterFileAccess
			// compares file confidentiality with the card's level when CB functions are on.
			RegisterRubric();
			RegisterDocumentWriter();
			RegisterAdditionalField();
			RegisterLinks();
			RegisterFiles();
			RegisterAccompDoc();
            // Extensions see the card after files and accompanying documents are added, but before
            // copies are linked and the note is written.
            RegisterExpansion();
			LinkDocumentCopies();

			// The builder is normalized in place, then the collected note is capped at 2000
			// characters.
			if (_noteBuilder.Length > 0)
			{
				NormalizeText(_noteBuilder);
				docRc.NOTE = ValidateLength(_noteBuilder.ToString(), 2000, "Примечание документа");
			}
			// Places the card in the first kind 1 folder of the registration cabinet.
			ToFolder(1);
			RegisterPlanDate();

			// Default rules are applied before the mandatory check so that defaulted fields count
			// as filled; any field still empty is listed in must-throw collision 41.
			_docRcHelper.ApplyDefaultRules();

			List<string> absentList = new List<string>();
			if (!_docRcHelper.ValidateMandatoryRules(DocMandatoryRules.Default, absentList))
			{
				Collision(41, string.Format("Отсутствуют значения в одном или нескольких реквизитах: {0}", string.Join(", ", absentList.ToArray())), true);
			}

			// Created just before RegisterTasks, which fills it with TaskID to resolution pairs
			// and looks up parents in it.
			_registeredResolutions = new Dictionary<string, RESOLUTION_Ref>();
			RegisterTasks();

			// Any logged collisions are stored with the card as a hidden UTF-8 text file that is
			// excluded from signing and sending.
			if (CollisionLog.Length > 0)
			{
				REF_FILE_Entity refFile = _docRcHelper.Append_REF_FILE("Протокол регистрации.txt", null);
				RefFileHelper.SetContents(refFile, new MemoryStream(Encoding.UTF8.GetBytes(CollisionLog.ToString())));
				refFile.IS_HIDDEN = 1;
				refFile.APPLY_EDS = 0;
				refFile.SEND_ENABLED = 0;
				_docRcHelper.ApplyDefaultRefFileRules(refFile);
			}
			#region Сохранение изменений
			// All collected entities are written in one save; a LogicException from it becomes
			// must-throw collision 41 carrying its message.
			try
			{
				_docRcHelper.Changes.Save();
			}
			catch (LogicException le)
			{
				// документ создаётся без проработки модели, проверка списка доступных значений не выдаёт системных сообщений,
				// поэтому при возникновении ошибок сохранения документа фиксируется конфликт
				Collision(41, le.Message, true);
			}
			#endregion

			// Associations are written after the save. The card's ISN_DOC is tied to the main
			// document UID for this owner and sender, which is what the repeat-receipt check at
			// the top looks for.
			AssociationHelper.AssignUID(docRc.Ref.GetEntityName(), docRc.ISN_DOC, _mainDocument.UID, dueOwner, _senderOrganizationRef.DUE);
			foreach (KeyValuePair<string, RESOLUTION_Ref> kvp in _registeredResolutions)
			{
				// Each registered resolution is linked to its passport task UID, and that UID is
				// reported back through taskUIDs; Single requires the TaskID to occur once in the
				// task list.
				Task XSDTask = _documentInfo.TaskList.Task.Single(t => t.TaskID == kvp.Key);
				AssociationHelper.AssignUID(kvp.Value.GetEntityName(), kvp.Value.ISN_RESOLUTION, XSDTask.UID, dueOwner);

				taskUIDs.Add(XSDTask.UID);
			}

			// Returns the ISN of the registered card.
			return _docRcHelper.DocRc.ISN_DOC;
		}

		/// <summary>
		/// Перемещает документ в папку. Если в кабинете несколько папок определенного вида, то используется только первая
		/// </summary>
		/// <param name="folderKind">Вид папки, в которую необходимо переместить документ</param>
		private void ToFolder(int folderKind)
		{
			// Each of these cases skips placement silently: no cabinet, a cabinet that does not
			// load, or no folder of this kind with a nonzero USER_COUNT.
			CABINET_Ref ownerCabinet = _docRcHelper.ViewContext.CabinetRef;
			if (ownerCabinet == null)
			{
				return;
			}

			CABINET_Entity cabinetEntity = ownerCabinet.Entity;
			if (cabinetEntity == null)
			{
				return;
			}

			// Only the first matching folder is used, in FOLDER_List order.
			FOLDER_Entity folder = cabinetEntity.FOLDER_List.FirstOrDefault(f => f.FOLDER_KIND == folderKind && f.USER_COUNT != 0);
			if (folder == null)
			{
				return;
			}

			// Looks for items of this card already in the folder that are not tied to any
			// resolution.
			Query<DOC_FOLDER_ITEM_Entity> existFoldersQuery = new Query<DOC_FOLDER_ITEM_Entity>(LoadMode.ForDictionary) {SA = {UseBindParams = true}};
			existFoldersQuery.SetCriterion<long>(dfi => dfi.ISN_DOC, _docRcHelper.DocRc.ISN_DOC);
			existFoldersQuery.SetCriterion<long>(dfi => dfi.ISN_FOLDER, folder.ISN_FOLDER);
			existFoldersQuery.SetCriterion<long?>(dfi => dfi.ISN_RESOLUTION, "isnull");
			List<DOC_FOLDER_ITEM_Entity> existFoldersList = EntityHelper.Search(existFoldersQuery);

			Changes changes = _docRcHelper.Changes;
			// Existing items are marked HOLD = 1 and queued, and a new item is created only when
			// none exist, so the card gets one item per folder.
			foreach (DOC_FOLDER_ITEM_Entity dfi in existFoldersList.Where(dfi => dfi.HOLD == 0))
			{
				dfi.HOLD = 1;
				changes.Put(dfi);
			}

			if (existFoldersList.Count == 0)
			{
				DOC_FOLDER_ITEM_Entity dfi = EntityUpdateHelper.CreateEmpty<DOC_FOLDER_ITEM_Entity>();
				dfi.ISN_FOLDER = folder.ISN_FOLDER;
				dfi.ISN_DOC = _docRcHelper.DocRc.ISN_DOC;
				dfi.HOLD = 1;
				changes.Put(dfi);
			}
		}

		/// <summary>
		/// Связывает зарегистрированный документ с его копиями (для входящих)
		/// </summary>
		private void LinkDocumentCopies()
		{
			// Needs exactly one link classifier row of the copy type in the outgoing direction;
			// zero rows or several rows only log a warning and add no links.
			Query<LINK_CL_Entity> linkQuery = new Query<LINK_CL_Entity>();
			linkQuery.SetCriterion(l => l.LINK_TYPE, (int)OLD_LINK_TYPE.DELO_COPY96);
			linkQuery.SetCriterion(l => l.LINK_DIR, (int)OLD_LINK_TYPE_DIR.OUT);
			List<LINK_CL_Ref> linkRefList = EntityHelper.SearchRef<LINK_CL_Ref>(linkQuery.SA);
			if (linkRefList.Count == 0)
			{
				AppTrace.Warn("В справочнике связок отсутствует запись: LINK_TYPE = 1; LINK_DIR = 1", new object[0]);
				return;
			}

			if (linkRefList.Count > 1)
			{
				AppTrace.Warn(
					"В справочнике связок присутствует множество записей: LINK_TYPE = 1; LINK_DIR = 1;", new object[0]);
				return;
			}

			LINK_CL_Ref oldCopyLink = linkRefList.Single();
			// Each card already associated with the main document UID, for any owner or sender,
			// gets a link of that type from the new card.
			foreach (DOC_RC_Ref linkedDoc in AssociationHelper.DocumentsRef(_mainDocument.UID, null, null))
			{
				_docRcHelper.Append_REF_LINK(oldCopyLink, linkedDoc);
			}
		}

		/// <summary>
		/// Регистрация плановой даты
		/// В первую очередь используется дата, указанная в настройках корреспондента, затем - дата,
		/// указанная в настройках группы документов
		/// </summary>
		private void RegisterPlanDate()
		{
			if (_docRcHelper.DocRc.PLAN_DATE != null)
			{
				AppTrace.Info("Плановая дата уже установлена");
				return;
			}

			DateTime? planDate = null;
			DateTime docDate = _docRcHelper.DocRc.DOC_DATE;
			// Correspondents of both kinds are in this list; the one with the lowest ORDERNUM
			// decides.
			REF_CORRESP_Entity correspConfigMatch = _docRcHelper.DocRc.REF_CORRESP_List.OrderBy(c => c.ORDERNUM).FirstOrDefault();
			if (correspConfigMatch != null)
			{
				planDate = correspConfigMatch.DUE_ORGANIZ.GetDateFromOrganiz(docDate);
				AppTrace.Info("Плановая дата от организации: {0}", planDate != null ? planDate.Value.ToString("dd.MM.yyyy") : "<Отсутствует>");
			}

			// When the organization gives no date, the group setting is used, also counted from
			// DOC_DATE; if neither gives a date, PLAN_DATE stays null.
			if (!planDate.HasValue)
			{
				planDate = _docRcHelper.DocRc.DUE_DOCGROUP.GetDateFromDocgroup(_docRcHelper.DocRc.DOC_DATE);
				AppTrace.Info("Плановая дата от группы документов: {0}", planDate != null ? planDate.Value.ToString("dd.MM.yyyy") : "<Отсутствует>");
			}

			_docRcHelper.DocRc.PLAN_DATE = planDate;
		}

		/// <summary>
		/// Регистрация свободного индекса
		/// </summary>
		private void RegisterFreeNum()
		{
			// Only groups whose template holds the {@} placeholder get a free number, and that
			// number is the sender's registration number.
			if (!_docGroup.SHABLON.Contains("{@}"))
			{
				return;
			}

			_docRcHelper.DocRc.FREE_NUM = _mainDocument.RegistrationInfo.Number;
			if (_docGroup.COPY_NUMBER_FLAG == 1)
			{
				// With COPY_NUMBER_FLAG 1, the helper derives the order number from the free
				// number.
				_docRcHelper.DocRc.ORDER_NUM = _docRcHelper.CalcOrderNum(_docRcHelper.DocRc.FREE_NUM);
			}

			// With TEST_UNIQ_FLAG 1, a free number that is already in use stops registration with
			// collision 63.
			if (_docGroup.TEST_UNIQ_FLAG == 1 && !_docRcHelper.IsFreeNumUnique())
			{
				Collision(63, null, true);
			}
		}

		/// <summary>
		/// Определяет департамент, в который был направлен документ и регистрирует его
		/// </summary>
		private void RegisterDocumentWho()
		{
			// Pairs each linked department with the SEV association of its linked organization; a
			// recipient matches when the association's GLOBAL_ID equals the contact's organization
			// UID.
			var linkedProperties = ClassifHelper.GetLinkedDepartmentList()
				.Select(d => new { Association = AssociationHelper.Load(d.LINK_ORGANIZ_Ref), Department = d });
			List<DEPARTMENT_Entity> departments = new List<DEPARTMENT_Entity>();
			foreach (Contact contact in this._documentInfo.Header.Recipient.Contact)
			{
				// Only the first matching pair is used for each recipient. Recipients without a
				// match are skipped silently, and those whose person or department cannot be
				// resolved raise non-fatal collision 17.
				var props = linkedProperties.FirstOrDefault(a => a.Association != null && a.Association.GLOBAL_ID == contact.Organization.UID);
				if (props != null)
				{
					DEPARTMENT_Entity department = GetDepartment(contact, props.Department, 17);
					if (department != null)
					{
						departments.Add(department);
					}
				}
			}

			// A department found twice is added once, checked by DUE: for BLANK groups it goes to
			// REF_SEND, otherwise to DOC_WHO.
			foreach (DEPARTMENT_Entity department in departments)
			{
				if (_docGroup.RC_TYPE == (int)DOC_TYPES.BLANK)
				{
					if (!_docRcHelper.DocRc.REF_SEND_List.Exists(rs => rs.DUE_DEP == department.DUE))
					{
						_docRcHelper.Append_REF_SEND(department.Ref);
					}
				}
				else
				{
					if (!_docRcHelper.DocRc.DOC_WHO_List.Exists(rs => rs.DUE_PERSON == department.DUE))
					{
						_docRcHelper.Append_DOC_WHO(department.Ref);
					}
				}
			}
		}

		/// <summary>
		/// Подбирает подразделение в соответствии с переданным контактом
		/// </summary>
		/// <param name="contact">Контакт, определяющий необходимое подразделение</param>
		/// <param name="department">Департамент-владелец</param>
		/// <param name="collisionCode">Код конфликта</param>
		/// <returns>Найденное подразделение</returns>
		private DEPARTMENT_Entity GetDepartment(Contact contact, DEPARTMENT_Entity department, int collisionCode)
		{
			// Resolution order: the official person first, then the department name, each raising
			// the given non-fatal collision when not found. With neither, an owner department
			// whose ISN_NODE is 0 falls back to the lightest undeleted, non-card department node
			// directly under node 0; any other owner department is returned as is.
			DEPARTMENT_Entity matchedDepartment = null;
			if (contact.OfficialPerson != null)
			{
				matchedDepartment = GetOfficialPerson(contact, department);
				if (matchedDepartment == null)
				{
					Collision(collisionCode, contact.OfficialPerson.FIO, false);
				}
			}
			else if (contact.Department != null)
			{
				matchedDepartment = GetDepartment(contact, department);
				if (matchedDepartment == null)
				{
					Collision(collisionCode, contact.Department.Name, false);
				}
			}
			else if (department.ISN_NODE == 0L)
			{
				Query<DEPARTMENT_Entity> departmentsQuery = new Query<DEPARTMENT_Entity>();
				departmentsQuery.SetCriterion(d => d.IS_NODE, (int)IS_NODE.IS_DEP_NODE);
				departmentsQuery.SetCriterion(d => d.CARD_FLAG, (int)IS_NOT.FALSE);
				departmentsQuery.SetCriterion(d => d.ISN_HIGH_NODE, 0);
				departmentsQuery.SetCriterion(d => d.DELETED, (int)IS_NOT.FALSE);
				departmentsQuery.SA.OrderBy = "WEIGHT ASC";

				//  Для получения только первой или последней записей при использовании SQL Server необходимо использовать RecordsPerPage и StarRowIndex.
				departmentsQuery.SA.RecordsPerPage = 1;
				departmentsQuery.SA.StartRowIndex = 0;
				matchedDepartment = EntityHelper.Search(departmentsQuery).SingleOrDefault();
				if (matchedDepartment == null)
				{
					Collision(collisionCode, String.Empty, false);
				}
			}
			else
			{
				matchedDepartment = department;
			}

			return matchedDepartment;
		}

		/// <summary>
		/// Регистрация корреспондентов документа
		/// </summary>
		private void RegisterDocumentCorrespondent()
		{
			// The header sender supplies the correspondent in sender mode and the registration
			// note in author mode.
			Contact correspondentContact = _documentInfo.Header.Sender.Contact;
			// With Sender, the passport header's sender is used as correspondent instead of the
			// document's authors, and this is allowed only for ISHODQ groups.
			if (_mainDocument.Type == DocumentType.MainDocument
				&& _correspondentUse.Use == CorrespondentUse.Sender)
			{
				if (_docGroup.RC_TYPE != (int)DOC_TYPES.ISHODQ)
				{
					Collision(14, null, true);
				}

				// Sender mode registers one kind 1 correspondent with the main document's
				// registration data and adds the authors to the note; a duplicate number and date
				// stops registration with collision 42.
				REF_CORRESP_Entity rc = RegisterCorrespondent(correspondentContact, _mainDocument.RegistrationInfo);
				if (IsDuplicateRefCorresp(rc.DUE_ORGANIZ, rc.CORRESP_NUM, rc.CORRESP_DATE))
				{
					Collision(42, string.Format("В системе уже зарегистрирован документ от {0}.", FormatContact(correspondentContact)), true);
				}

				AppendNote(FormatAuthor(_mainDocument.Author, _mainDocument.Collective));
			}
			else
			{
				// Author mode needs at least one author (39). Each author's kind must equal the
				// group's RC_TYPE (29): citizen when a private person is given, organization
				// otherwise.
				if (_mainDocument.Author.Count == 0)
				{
					Collision(39, null, true);
				}

				_mainDocument.Author.ForEach(author =>
				{
					int authorKind = author.PrivatePerson != null ? (int)AUTHOR_KIND.CITIZEN : (int)AUTHOR_KIND.ORGANIZ;
					if (authorKind != _docGroup.RC_TYPE)
					{
						Collision(29, null, true);
					}

					if (authorKind == (int)AUTHOR_KIND.CITIZEN)
					{
						// A citizen author becomes a letter entry. Existing cards for the same
						// citizen are checked, and the first one with no association, with both
						// association IDs empty, or with the same owner or the same sender raises
						// non-fatal collision 44 once.
						REF_LETTER_Entity refLetter = _docRcHelper.Append_REF_LETTER(GetCitizen(author.PrivatePerson));
						Query<DOC_RC_Entity> docQuery =
							new Query<DOC_RC_Entity>(LoadMode.ForDictionary);
						docQuery.SetCriterion(rc => rc.REF_LETTER_List[0].ISN_CITIZEN, refLetter.ISN_CITIZEN);

						foreach (DOC_RC_Entity doc in EntityHelper.Search(docQuery))
						{
							SEV_ASSOCIATION_Entity assocEntity = AssociationHelper.Load(doc.Ref);
							if (assocEntity == null ||
								(string.IsNullOrEmpty(assocEntity.OWNER_ID) && string.IsNullOrEmpty(assocEntity.SENDER_ID)) ||
								(assocEntity.OWNER_ID == _ownerOrganizationRef.DUE || assocEntity.SENDER_ID == _senderOrganizationRef.DUE))
							{
								Collision(44, FormatAuthor("В системе уже зарегистрирован документ гражданина {0}.", author), false);
								break;
							}
						}
					}
					else
					{
						// An organization author becomes a kind 1 correspondent with the author's
						// own registration data; a duplicate stops registration with collision 42.
						REF_CORRESP_Entity rc = RegisterCorrespondent(author.Contact, author.RegistrationInfo);
						if (IsDuplicateRefCorresp(rc.DUE_ORGANIZ, rc.CORRESP_NUM, rc.CORRESP_DATE))
						{
							Collision(42, FormatAuthor("В системе уже зарегистрирован документ от {0}.", author), true);
						}
					}
				});

				// Only a main-type document records in the note the sender organization, its
				// registration number and its date, formatted as dd/MM/yyyy.
				if (_mainDocument.Type == DocumentType.MainDocument)
				{
					AppendNote("Зарегистрирован в {0} за № {1} от {2:dd\\/MM\\/yyyy}",
						correspondentContact.Organization.ShortName, _mainDocument.RegistrationInfo.Number, _mainDocument.RegistrationInfo.Date);
				}
			}
		}

		/// <summary>
		/// Определяет, есть ли зарегистрированный документ(КП) с таким же исходящим индексом и от той же корреспондентской организации
		/// </summary>
		/// <param name="dueOrg">Код корреспондентской организации</param>
		/// <param name="num">Исходящий индекс документа от корреспондента</param>
		/// <param name="date">Дата документа</param>
		private bool IsDuplicateRefCorresp(string dueOrg, string num, DateTime? date)
		{
			// Without a non-blank number and a date, nothing is compared and the result is false.
			if (!String.IsNullOrWhiteSpace(num) && date.HasValue)
			{
				Query<DOC_RC_Entity> refCorrespQuery = new Query<DOC_RC_Entity>(LoadMode.ForDictionary);
				// Searches cards that have a kind 1 correspondent with the same organization,
				// number and date. A number starting with @ gets a % prefix, so "@12" is searched
				// as "%@12".
				refCorrespQuery.SetCriterion(rc => rc.REF_CORRESP_List[0].CORRESP_KIND, 1);
				refCorrespQuery.SetCriterion(rc => rc.REF_CORRESP_List[0].DUE_ORGANIZ, dueOrg);
				refCorrespQuery.TextCriterion(rc => rc.REF_CORRESP_List[0].CORRESP_NUM,
					(num.StartsWith("@") ? "%" : String.Empty) + num, true);
				refCorrespQuery.SetCriterion(rc => rc.REF_CORRESP_List[0].CORRESP_DATE, date.Value.ToString("dd\\/MM\\/yyyy"));
				foreach (DOC_RC_Entity doc in EntityHelper.Search(refCorrespQuery))
				{
					SEV_ASSOCIATION_Entity assocEntity = AssociationHelper.Load(doc.Ref);
					// A hit is a duplicate when it has no association, when both association IDs
					// are empty, or when both the owner and the sender match; a card received for
					// another owner or from another sender is not counted.
					if (assocEntity == null ||
						(string.IsNullOrEmpty(assocEntity.OWNER_ID) && string.IsNullOrEmpty(assocEntity.SENDER_ID)) ||
						(assocEntity.OWNER_ID == _ownerOrganizationRef.DUE && assocEntity.SENDER_ID == _senderOrganizationRef.DUE))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Регистрирует корреспондентов документа для стандартного перечня присылаемой информации
		/// </summary>
		/// <param name="XSDContact">Корреспондент из паспорта</param>
		/// <param name="regInfo">Регистрационные данные</param>
		/// <returns>Зарегистрированный корреспондент для документа</returns>
		private REF_CORRESP_Entity RegisterCorrespondent(Contact XSDContact, RegistrationInfo regInfo)
		{
			// Organization and contact are resolved from the passport contact and added as a kind
			// 1 correspondent; the outgoing number is capped at 64 characters.
			ORGANIZ_CL_Ref refOrganization = GetOrganization(XSDContact);
			CONTACT_Ref refContact = GetContact(refOrganization, XSDContact);
			REF_CORRESP_Entity refCorresp = _docRcHelper.Append_REF_CORRESP(refContact, 1);
			if (regInfo != null)
			{
				refCorresp.CORRESP_DATE = regInfo.Date;
				refCorresp.CORRESP_NUM = ValidateLength(regInfo.Number, 64, "Исх. № документа");
			}

			// CORRESP_SIGN is set only for a person's name over 64 characters or a department name
			// over 255 characters, each capped at 255; shorter names leave it unset.
			OfficialPerson officialPerson = XSDContact.OfficialPerson;
			Department department = XSDContact.Department;
			if (officialPerson != null && (officialPerson.FIO ?? String.Empty).Length > 64)
			{
				refCorresp.CORRESP_SIGN = ValidateLength(officialPerson.FIO, 255, "Подписал исх. документ");
			}
			else if (department != null && (department.Name ?? String.Empty).Length > 255)
			{
				refCorresp.CORRESP_SIGN = ValidateLength(department.Name, 255, "Подписал исх. документ");
			}

			return refCorresp;
		}

		/// <summary>
		/// Регистрация корреспондента из списка присылаемой информации
		/// </summary>
		/// <param name="author">Присылаемая информация</param>
		/// <returns>Зарегистрированный корреспондент</returns>
		private REF_CORRESP_Entity RegisterCorrespondent(DocumentAuthor author)
		{
			// Accompanying-document correspondents are kind 2; when there is no author, a contact
			// ref with ISN -1 is used.
			REF_CORRESP_Entity refCorresp = null;
			if (author == null)
			{
				refCorresp = _docRcHelper.Append_REF_CORRESP(new CONTACT_Ref(-1), 2);
			}
			else
			{
				ORGANIZ_CL_Ref refOrganization = GetOrganization(author.Contact);
				CONTACT_Ref refContact = GetContact(refOrganization, author.Contact);
				refCorresp = _docRcHelper.Append_REF_CORRESP(refContact,
					2);

				OfficialPerson officialPerson = author.Contact.OfficialPerson;
				Department department = author.Contact.Department;
				if (officialPerson != null && (officialPerson.FIO ?? String.Empty).Length > 64)
				{
					refCorresp.CORRESP_SIGN = ValidateLength(officialPerson.FIO, 255, "Подписал сопров. документ");
				}
				else if (department != null && (department.Name ?? String.Empty).Length > 255)
				{
					refCorresp.CORRESP_SIGN = ValidateLength(department.Name, 255, "Подписал сопров. документ");
				}
			}

			return refCorresp;
		}

		/// <summary>
		/// Регистрация тематик документа
		/// </summary>
		protected void RegisterRubric()
		{
			// Runs only when rubrics are enabled; an unknown rubric is logged as non-fatal
			// collision 28 and skipped.
			if (!_config.Document.Rubric.Use)
			{
				return;
			}

			_mainDocument.Rubric.ForEach(r =>
			{
				RUBRIC_CL_Entity rubricEntity = GetClassif<RUBRIC_CL_Entity>(r.UID, r.Name);
				if (rubricEntity == null)
				{
					Collision(28, r.Name, false);
					return;
				}

				// The new rubric row is added to the card list before its order number is
				// computed. It gets an ISN from SEQ_REF_RUBRIC and one attribute value row keyed
				// by that ISN.
				REF_RUBRIC_Entity rr = EntityUpdateHelper.CreateEmpty<REF_RUBRIC_Entity>();
				_docRcHelper.DocRc.REF_RUBRIC_List.Add(rr);
				rr.ISN_REF_RUBRIC = _docRcHelper.Changes.CreateISN("SEQ_REF_RUBRIC");
				rr.ISN_REF_DOC = _docRcHelper.DocRc.ISN_DOC;
				rr.KIND_DOC = _docRcHelper.DocRc.KIND_DOC;
				rr.ORDERNUM = Briraria.Delo.Common.EntityUpdateHelper.GetOrdernum(_docRcHelper.DocRc.REF_RUBRIC_List,
															r0 => r0.ORDERNUM); //Номер вывода в свойствах документа == ORDERNUM
				rr.DUE_RUBRIC = rubricEntity.DUE;
				rr.AR_RUBRIC_VALUE_List.Add(new AR_RUBRIC_VALUE_Entity());
				rr.AR_RUBRIC_VALUE_List[0].ISN_REF_RUBRIC = rr.ISN_REF_RUBRIC;

				DOCGROUP_CL_Entity docGroupEntity = _docRcHelper.DocRc.DOCGROUP_Ref.Entity;
				// Joins the group's attribute defaults with the rubric attribute descriptions on
				// ISN_AR_DESCRIPT and keeps only non-empty defaults.
				var rubricArMatches = from dg in docGroupEntity.AR_DOCGROUP_List
									  join ard in ClassifHelper.GetRubricARDescriptList(docGroupEntity)
									   on dg.ISN_AR_DESCRIPT equals ard.ISN_AR_DESCRIPT
									  where !String.IsNullOrEmpty(dg.DEF_VALUE)
									  select new
									  {
										  value = dg.DEF_VALUE,
										  apiName = ard.API_NAME,
										  type = ard.AR_TYPE
									  };
				foreach (var arMatch in rubricArMatches)
				{
					// A default is written only to attributes not yet changed on the value row,
					// and each value is converted by its attribute type.
					if (!rr.AR_RUBRIC_VALUE_List[0].IsDirty(arMatch.apiName))
					{
						rr.AR_RUBRIC_VALUE_List[0].SetVal(arMatch.apiName, arMatch.value.ConvertArDefValue(arMatch.type));
					}
				}
			});
		}

		/// <summary>
		/// Регистрация фалов документа
		/// </summary>
		private void RegisterFiles()
		{
			// The constraint helper is seeded with the files already on the card, so the group
			// file limits count them before any passport file is offered.
			ReceiveFileOptions fileUse = _config.Document.File;
			FileExtFilter extFilter = new FileExtFilter(fileUse.Extensions);

			DGFileConstraintHelper dgConstraintHelper = new DGFileConstraintHelper
			{
				Category = "DOC_RC",
				DueDocGroup = _docRcHelper.DocRc.DUE_DOCGROUP,
				SourceList =
					_docRcHelper.DocRc.REF_FILE_List.Select(
						rf => new FileItem {Isn = rf.ISN_REF_FILE, isNew = false, Name = rf.DESCRIPTION, Size = rf.FILESIZE})
						.ToList()
			};

			if (fileUse.Use)
			{
				// Runs only when file receiving is enabled. Each passport file is resolved through
				// its resource ID, and a file missing on disk stops registration with collision
				// 11.
				foreach (DeloFile XSDFile in _mainDocument.File)
				{
					ResourceInfo resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == XSDFile.ResourceID);
					string fileName = GetResourceFileName(resource);
					if (!File.Exists(fileName))
					{
						Collision(11, "Файл не найден: " + fileName, true);
					}

					// Example: with MaxLength 500 and a computed size of 768000, 768000 / 1024 =
					// 750 exceeds 500, so the file is skipped; a MaxLength of 0 turns the size
					// check off.
					FileInfo resourceFileInfo = new FileInfo(fileName);
					// MaxLength is in kilobytes; a file over it or of an extension not listed is
					// left out, as in the project report.
					if ((fileUse.MaxLength > 0 && RefFileHelper.CalculateRefFileSize(resourceFileInfo.Length) / 1024m > fileUse.MaxLength) || !extFilter.IsValidExt(fileName))
						continue;

					// The candidate's ISN is the hash of the passport file UID; AppendItem
					// decides, by the group's file limits, whether the file may be added.
					FileItem newFile = new FileItem
					{
						Isn = XSDFile.UID.GetHashCode(),
						Name = resourceFileInfo.Name,
						isNew = true,
						Size = RefFileHelper.CalculateRefFileSize(resourceFileInfo.Length)
					};

					if (dgConstraintHelper.AppendItem(newFile))
					{
						// An accepted file is added read-only and described by the passport text
						// or its file name. It is linked to the passport UID and eTag and stamped
						// with the header time in custom storage.
						REF_FILE_Entity refFile = _docRcHelper.Append_REF_FILE(fileName, null);
						RefFileHelper.SetContents(refFile, fileName);
						refFile.DESCRIPTION = ValidateLength(XSDFile.Description ?? resourceFileInfo.Name, 255, "Описание файла");
						refFile.LOCK_FLAG = 1; //Только чтение == LOCK_FLAG
						string customStoragePrefix = String.Format(ObjectSendTimePrefix, "REF_FILE", refFile.ISN_REF_FILE);
						AssociationHelper.AssignUID(refFile.Ref.GetEntityName(), refFile.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);
						AssociationHelper.AssignUID("REF_FILE.ETAG", refFile.ISN_REF_FILE, XSDFile.eTag, _ownerOrganizationRef.DUE);
						CUSTOM_STORAGE_Helper.Save(customStoragePrefix, Enumerable.Repeat(_documentInfo.Header.Time.ToString(), 1), 128, refFile.ISN_REF_FILE.ToString());
						// Restriction is applied before access, so a confidential access level can
						// still raise ACCESS_MODE to 4 afterwards.
						RegisterFileEDS(XSDFile, refFile, _docRcHelper);
						RegisterFileRestriction(XSDFile.Restriction, refFile);
						RegisterFileAccess(XSDFile.Access, refFile);
					}
				}
				// The main file type is chosen only after the loop, once every accepted file is in
				// the card list.
				RegisterFilesType();
			}
		}

		/// <summary>
		/// Adds one signature entry per passport EDS to the given file through the given helper, so
		/// the same code serves card files and resolution files; a missing signature file stops
		/// registration with collision 11.
		/// </summary>
		protected void RegisterFileEDS(DeloFile XSDFile, REF_FILE_Entity file, IFileHelper fileHelper)
		{
			foreach (EDS rfe in XSDFile.EDS)
			{
				ResourceInfo resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == rfe.ResourceID);
				string fileName = GetResourceFileName(resource);
				if (!File.Exists(fileName))
				{
					Collision(11, "Файл не найден: " + fileName, true);
				}

				string duePerson = null;
				// The signer is resolved only when the organization is already associated, and its
				// contact is mapped to a department DUE; otherwise DUE_PERSON stays null.
				if (rfe.EDSContact != null && rfe.EDSContact.Contact != null && rfe.EDSContact.Contact.Organization != null)
				{
					ORGANIZ_CL_Entity org =
						AssociationHelper.Entity<ORGANIZ_CL_Entity>(rfe.EDSContact.Contact.Organization.UID, null, null);
					if (org != null)
					{
						CONTACT_Ref person = GetContact(org.Ref, rfe.EDSContact.Contact);
						if (person != null && person.Entity != null)
						{
							duePerson = ClassifHelper.Contact2Department(person).DUE;
						}
					}
				}

				REF_FILE_EDS_Entity refFileEDS = fileHelper.Append_REF_FILE_EDS(file.Ref);
				RefFileHelper.SetContents(refFileEDS, fileName);
				refFileEDS.ID_CERTIFICATE = null; // Т.к. в ССТ не указывается ЭП регистратора, а нужно поставить отметку о проверке, приходится создавать ее целиком в Дело
				refFileEDS.CERTIFICATE_OWNER = ValidateLength(rfe.Certificate, REF_FILE_EDS_Helper.CERTIFICATE_OWNER_MAX_LENGTH, "Владелец сертификата");
				// A missing kind ID becomes 0, and the current user is recorded on the entry.
				refFileEDS.ISN_SIGN_KIND = (long)rfe.KindID.GetValueOrDefault();
				refFileEDS.SIGN_TEXT = rfe.Type;
				refFileEDS.SIGNING_DATE = rfe.Date;
				refFileEDS.DUE_PERSON = duePerson;
				refFileEDS.ISN_USER = Convert.ToInt64(WorkContext.Current.UserID);
			}
		}

		protected void RegisterFileRestriction(Restriction restriction, REF_FILE_Entity file)
		{
			if (restriction == null)
			{
				return;
			}

			// Maps the restriction level to an access mode: above 3 gives 4, 2 or 3 gives 2, and
			// anything lower gives 1. For example, 5 gives 4, 2 gives 2 and 0 gives 1.
			int data = restriction.Data;
			file.ACCESS_MODE = data > 3 ? 4 : data > 1 ? 2 : 1;
		}

		protected void RegisterFileAccess(Access access, REF_FILE_Entity file)
		{
			// Skipped when the rule turns access levels off or the file has none; an unknown level
			// is non-fatal collision 27.
			if (!_config.Document.Access.Use || access == null)
			{
				return;
			}

			SECURITY_CL_Entity accessEntity = GetClassif<SECURITY_CL_Entity>(access.UID, access.Name);
			if (accessEntity == null)
			{
				Collision(27, access.Name, false);
				return;
			}

			// With CB functions on, a confidential file on a card whose own level is not
			// confidential, or that has no level, stops registration with collision 64.
			if (_isCB && accessEntity.CONFIDENTIONAL == 1 &&
			    (_docRcHelper.DocRc.SECURITY_CL_Ref?.Entity?.CONFIDENTIONAL != 1))
			{
				Collision(64, string.Empty, true);
			}
			// A confidential level forces ACCESS_MODE 4, whatever the restriction gave.
			file.SECURLEVEL = accessEntity.ISN_LCLASSIF;
			if (accessEntity.CONFIDENTIONAL == 1 && file.ACCESS_MODE < 4)
			{
				file.ACCESS_MODE = 4;
			}
		}

		private void RegisterFilesType()
		{
			List<REF_FILE_Entity> refFiles = _docRcHelper.DocRc.REF_FILE_List;
			if (refFiles.Any())
			{
				// The first file whose description matches the main PDF pattern becomes the main
				// file, and the DOCX pattern is tried only when no PDF matches; the CB variants of
				// both patterns are used when CB functions are on.
				REF_FILE_Entity mainPdfFile = _isCB ? refFiles.FirstOrDefault(f => RefFileHelper.MAIN_FILE_PDF_CB.IsMatch(f.DESCRIPTION))
					: refFiles.FirstOrDefault(f => RefFileHelper.MAIN_FILE_PDF.IsMatch(f.DESCRIPTION));
				if (mainPdfFile != null)
				{
					mainPdfFile.ISN_FILE_TYPE = (long)REF_FILE_TYPE.MAIN;
				}
				else
				{
					REF_FILE_Entity mainDocxFile = _isCB ? refFiles.FirstOrDefault(f => RefFileHelper.MAIN_FILE_DOCX_CB.IsMatch(f.DESCRIPTION))
						: refFiles.FirstOrDefault(f => RefFileHelper.MAIN_FILE_DOCX.IsMatch(f.DESCRIPTION));
					if (mainDocxFile != null)
					{
						mainDocxFile.ISN_FILE_TYPE = (long)REF_FILE_TYPE.MAIN;
					}
				}
			}
		}

		/// <summary>
		/// Регистрация документов, сопровождающих паспорт, как сопроводительных документов для зарегистрированного документа
		/// </summary>
		private void RegisterAccompDoc()
		{
			_mainDocument.AccompDoc.ForEach(a =>
			{
				// Each accompanying reference must name a document in the passport; otherwise
				// registration throws.
				Document currentDocument = _documentInfo.DocumentList.Document.SingleOrDefault(d => d.DocumentID == a.DocumentID);
				if (currentDocument == null)
				{
					throw LogicTrace.Err("В паспорте отсутствует сопроводительный документ. DocumentID = {0}", a.DocumentID);
				}

				// SingleOrDefault throws when the accompanying document has several authors; with
				// no author, the overload uses the ISN -1 contact ref.
				REF_CORRESP_Entity refCorresp = RegisterCorrespondent(currentDocument.Author.SingleOrDefault());
				// The document's registration data, composition, content and note go onto its
				// correspondent row.
				refCorresp.CORRESP_DATE = currentDocument.RegistrationInfo.Date;
				refCorresp.CORRESP_NUM = ValidateLength(currentDocument.RegistrationInfo.Number, 64, "Исх. № сопров. документа");
				refCorresp.CONSISTS = currentDocument.Consists; //Состав == CONSIST
				refCorresp.ANNOTAT = currentDocument.Annotation; //Аннотация == ANNOTAT
				refCorresp.NOTE = currentDocument.Note; //Примечание == NOTE

			});
		}
		
		/// <summary>
		/// Регистрация исполнителя
		/// </summary>
		private void RegisterDocumentWriter()
		{
			_mainDocument.Writer.ForEach(w =>
			{
				// The official person's name is used before the department name, and writers with
				// neither add nothing.
				OfficialPerson officialPerson = w.Contact.OfficialPerson;
				Department department = w.Contact.Department;
				string contactName = officialPerson == null ? department == null ? null : department.Name : officialPerson.FIO;

				if (!String.IsNullOrEmpty(contactName))
				{
					string note = "Исполнитель документа: " + contactName;
					// Only e-contacts of type "t" or "a" are appended. With two such contacts A
					// and B, the note is the prefix, the name, then " (A;B)".
					string[] contactInfo = w.Contact.Econtact.Where(ec => ec.Type == "t" ||
																		  ec.Type == "a").Select(ec => ec.Address).ToArray();
					if (contactInfo.Length > 0)
					{
						note += " (" + String.Join(";", contactInfo) + ")";
					}

					AppendNote(note);
				}
			});
		}

		/// <summary>
		/// Регистрация даты из настраиваемых аттрибутов
		/// </summary>
		private void RegisterAdditionalField()
		{
			// Runs only when additional fields are enabled and the group has attribute
			// descriptions.
			if (!_config.Document.AdditionalField.Use)
			{
				return;
			}

			var arDescriptList = ClassifHelper.GetARDescriptList(_docGroup);
			if (arDescriptList.Count == 0)
			{
				return;
			}

			// Values go to the card's first attribute value row.
			AR_RC_VALUE_Entity arValue = _docRcHelper.DocRc.AR_RC_VALUE_List.First();
			_mainDocument.AdditionalField.ForEach(af =>
			{
				// A passport field matches a description by UI name and by type, both compared
				// case-insensitively; no match or an invalid value raises non-fatal collision 30
				// and skips the field.
				AR_DESCRIPT_Entity arDescr = arDescriptList.Where(ard => 
					String.Compare(ard.UI_NAME, af.Name, true) == 0 &&
					String.Compare(ard.AR_TYPE, af.Type.ToString(), true) == 0).FirstOrDefault();
				if (arDescr == null || !IsValidArValue(arDescr, af.Value))
				{
					Collision(30, af.Name, false);
					return;
				}

				arValue.SetVal(arDescr.API_NAME, af.Value);
			});
		}

		private void RegisterLinks()
		{
			// Hands the passport documents, the sender organization and the link settings to the
			// base overload, which adds the links through the card helper.
			RegisterLinks(_documentInfo.DocumentList.Document, _documentInfo.Header.Sender.Contact.Organization,
					_config.Document.Link, _docRcHelper.Append_REF_LINK);
		}

		/// <summary>
		/// Регистрация поручений в соответствии с настройками поступления документов
		/// </summary>
		private void RegisterTasks()
		{
			// With All, tasks are registered level by level. Roots without a parent task come
			// first, ordered by descending type; each later pass takes the remaining main-document
			// tasks whose parent was registered in the previous pass.
			if (_config.Document.Task.Use == TaskUse.All)
			{
				// регистрирует все поручения существуюещго документа
				List<Task> tasksToProcess = new List<Task>(_documentInfo.TaskList.Task);
				List<Task> currentTasks = _documentInfo.TaskList.Task.Where(t => String.IsNullOrEmpty(t.Parent.TaskID))
					.OrderByDescending(t => t.Type.Value).ToList();
				// Example: root A, child B of A and grandchild C of B. Pass 1 registers A, pass 2
				// registers B under A, pass 3 registers C under B, and the loop ends when a pass
				// finds no children.
				while (currentTasks.Count() > 0)
				{
					foreach (Task task in currentTasks)
					{
						RegisterTask(task, task.Parent.TaskID);
						tasksToProcess.Remove(task);
					}
					List<string> prevTasks = currentTasks.Select(t => t.TaskID).ToList();
					currentTasks = tasksToProcess
						.Where(t => t.Parent.DocumentID == _mainDocument.DocumentID && prevTasks.Contains(t.Parent.TaskID))
						.ToList();
				}

				// Tasks never reached, such as ones pointing at another document or at an unknown
				// parent, stop registration with collision 33.
				if (tasksToProcess.Count() > 0)
				{
					Collision(33, null, true);
				}
			}
			else if (_config.Document.Task.Use == TaskUse.Own)
			{
				// регистрация поручений, поставленных своей организации и не имеющих родителя
				foreach (Task task in _documentInfo.TaskList.Task.OrderByDescending(t => t.Type.Value))
				{
					// With Own, a task qualifies when its author, or any of its executors, is a
					// contact of the owner; such tasks are registered without a parent.
					bool isOwn = task.Author != null && IsOwnerContact(task.Author.Contact)
						|| task.Executor.Exists(exec => IsOwnerContact(exec.Contact));
					if (isOwn)
					{
						RegisterTask(task, null);
					}
				}
			}
		}

		/// <summary>
		/// Регистрация отдельного поручения
		/// </summary>
		/// <param name="XSDTask">Информация о поручении из XSD</param>
		/// <param name="parentId">Идентификатор родительского поручения</param>
		protected void RegisterTask(Task XSDTask, string parentId)
		{
			// The task must belong to the main document (31), and a Check task cannot have a
			// parent (32).
			if (XSDTask.Parent.DocumentID != _mainDocument.DocumentID)
			{
				Collision(31, null, true);
			}

			if (XSDTask.Type == TaskType.Check && parentId != null)
			{
				Collision(32, null, true);
			}

			// The parent is looked up among resolutions already registered, so parents must come
			// first; an unknown parent ID makes the indexer throw KeyNotFoundException.
			RESOLUTION_Ref parentResolution = String.IsNullOrEmpty(parentId) ? null : _registeredResolutions[parentId];

			RESOLUTION_Helper resHelper = _docRcHelper.CreateResolutionHelper();
			// Creates a resolution of the passport task type, either under the parent or as a top
			// resolution when the parent is null.
			resHelper.Create((int)XSDTask.Type.Value, parentResolution);
			resHelper.Res.SEND_DATE = DateTime.Now; //Дата отправки == SEND_DATE
			resHelper.Res.CONFIDENTIONAL = Convert.ToInt32(XSDTask.Privacy); //Конфиденциальность
			// Only Check tasks get an item number.
			if (XSDTask.Type == TaskType.Check)
			{
				resHelper.Res.ITEM_NUMBER = ValidateLength(XSDTask.Number, 64, "Пункт №");
			}

			resHelper.Res.RESOLUTION_TEXT = ValidateLength(NormalizeText(XSDTask.Text), 2000, "Текст поручения");

			if (_config.Task.Note.Use)
			{
				resHelper.Res.NOTE = ValidateLength(NormalizeText(XSDTask.Note), 255, "Примечание поручения");
			}

			// An Assignment needs an author with an official person (34, 35) and a known
			// organization (36). An owner author is resolved to an own department; any other
			// author becomes a contact mapped to a department.
			if (XSDTask.Type == TaskType.Assignment)
			{
				if (XSDTask.Author == null)
				{
					Collision(34, null, true);
				}

				if (XSDTask.Author.Contact.OfficialPerson == null)
				{
					Collision(35, null, true);
				}

				ORGANIZ_CL_Ref refOrganization = GetOrganization(XSDTask.Author.Contact);
				if (refOrganization == null)
				{
					Collision(36, FormatContact(XSDTask.Author.Contact), true);
				}

				if (IsOwnerOrganization(refOrganization.DUE))
				{
					DEPARTMENT_Entity departmentEntity =
						GetOfficialPerson(XSDTask.Author.Contact, refOrganization.DUE.GetDepartmentLinkFromOrganization());
					if (departmentEntity == null)
					{
						Collision(36, FormatContact(XSDTask.Author.Contact), true);
					}

					resHelper.Res.DUE = departmentEntity.DUE;
				}
				else
				{
					CONTACT_Ref refContact = GetContact(refOrganization, XSDTask.Author.Contact);
					resHelper.Res.DUE = ClassifHelper.Contact2Department(refContact).DUE;
				}

				// The author's signing date becomes the resolution date.
				resHelper.Res.RESOLUTION_DATE = XSDTask.Author.SignDate;
			}

			RegisterTaskFiles(resHelper, XSDTask);

			foreach (Executor exec in XSDTask.Executor)
			{
				// Регистрация исполнителей
				ORGANIZ_CL_Ref refOrganization = GetOrganization(exec.Contact);
				// Each executor's organization must be known (37). Owner executors become
				// department replies and others become contact replies, and the Responsible flag
				// is stored as MAIN_FLAG.
				if (refOrganization == null)
				{
					Collision(37, FormatContact(exec.Contact), true);
				}

				REPLY_Entity replyEntity;
				if (IsOwnerOrganization(refOrganization.DUE))
				{
					DEPARTMENT_Entity departmentEntity =
						GetOfficialPerson(exec.Contact, refOrganization.DUE.GetDepartmentLinkFromOrganization());

					if (departmentEntity == null)
					{
						// The handler's answer 3 means falling back to the organization's chief;
						// any other answer leaves the executor out.
						if (Collision(37, FormatContact(exec.Contact), false) == 3)
						{
							// The chief fallback must find a department; otherwise registration
							// stops with collision 37.
							departmentEntity = GetDepartmentChiefFromOrganiz(refOrganization.DUE);
							if (departmentEntity == null)
							{
								Collision(37, FormatContact(exec.Contact), true);
							}
						}
						else
						{
							continue;
						}
					}

					replyEntity = resHelper.Append_REPLY_Department(departmentEntity.Ref);

				}
				else
				{
					CONTACT_Ref refContact = GetContact(refOrganization, exec.Contact);

					replyEntity = resHelper.Append_REPLY_Contact(refContact);
				}

				replyEntity.MAIN_FLAG = Convert.ToInt32(exec.Responsible);
			}

			// Плановая дата исполнения
			if (XSDTask.Control != null)
			{
				// The control deadline, when present, becomes the resolution's plan date.
				resHelper.Res.PLAN_DATE = XSDTask.Control.Deadline;
			}

			// Категория
			Category XSDTaskCategory = XSDTask.Category;
			// The category is applied only when the rule enables it; an unknown category is
			// non-fatal collision 38.
			if (_config.Task.Category.Use && XSDTaskCategory != null)
			{
				RESOLUTION_CATEGORY_CL_Entity categoryEntity =
					GetClassif<RESOLUTION_CATEGORY_CL_Entity>(XSDTaskCategory.UID, XSDTaskCategory.Text);
				if (categoryEntity == null)
				{
					Collision(38, XSDTaskCategory.Text, false);
				}
				else
				{
					resHelper.Res.ISN_CATEGORY = categoryEntity.ISN_LCLASSIF;
				}
			}

			// Stored last so that child tasks can find this resolution; Dictionary.Add throws if
			// the same TaskID is added twice.
			_registeredResolutions.Add(XSDTask.TaskID, resHelper.Res.Ref);
		}

		protected void RegisterTaskFiles(RESOLUTION_Helper resolutionHelper, Task task)
		{
			if (task.File.Count == 0)
			{
				return;
			}

			var firstFile = task.File.First();
			// The first file counts as a hard copy when its description is the task ID plus
			// ".txt", for example a file described "T1.txt" on task "T1".
			bool isHardCopy = firstFile.Description == task.TaskID + ".txt";

			// The hard copy is added in the resolution hard-copy category even when task files are
			// disabled, with the same association and storage steps as other files.
			if (isHardCopy)
			{
				ResourceInfo resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == firstFile.ResourceID);
				string fileName = GetResourceFileName(resource);
				REF_FILE_Entity refFile = resolutionHelper.Append_REF_FILE(fileName, REF_FILE_Entity.ResHardCopyCategory);
				RefFileHelper.SetContents(refFile, fileName);
				refFile.DESCRIPTION = ValidateLength(firstFile.Description, 255, "Описание файла");
				string customStoragePrefix = String.Format(ObjectSendTimePrefix, "REF_FILE", refFile.ISN_REF_FILE);
				AssociationHelper.AssignUID(refFile.Ref.GetEntityName(), refFile.ISN_REF_FILE, firstFile.UID, _ownerOrganizationRef.DUE);
				AssociationHelper.AssignUID("REF_FILE.ETAG", refFile.ISN_REF_FILE, firstFile.eTag, _ownerOrganizationRef.DUE);
				CUSTOM_STORAGE_Helper.Save(customStoragePrefix, Enumerable.Repeat(_documentInfo.Header.Time.ToString(), 1), 128, refFile.ISN_REF_FILE.ToString());
				RegisterFileEDS(firstFile, refFile, resolutionHelper);
				RegisterFileRestriction(firstFile.Restriction, refFile);
				RegisterFileAccess(firstFile.Access, refFile);
			}

			BooleanUse fileUse = _config.Task.File;

			// The constraint helper is built after the hard-copy step, from the resolution's
			// current file list.
			DGFileConstraintHelper dgConstraintHelper = new DGFileConstraintHelper
			{
				Category = "RESOLUTION",
				DueDocGroup = resolutionHelper.DocHelper.DocRc.DUE_DOCGROUP,
				SourceList =
					resolutionHelper.Res.REF_FILE_List.Select(
						rf => new FileItem { Isn = rf.ISN_REF_FILE, isNew = false, Name = rf.DESCRIPTION, Size = rf.FILESIZE })
						.ToList()
			};

			if (fileUse.Use)
			{
				// When a hard copy was taken, the first file is skipped so that it is not added
				// twice.
				foreach (DeloFile XSDFile in isHardCopy ? task.File.Skip(1) : task.File)
				{
					ResourceInfo resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == XSDFile.ResourceID);
					string fileName = GetResourceFileName(resource);

					FileInfo resourceFileInfo = new FileInfo(fileName);

					FileItem newFile = new FileItem
					{
						Isn = XSDFile.UID.GetHashCode(),
						Name = resourceFileInfo.Name,
						isNew = true,
						Size = RefFileHelper.CalculateRefFileSize(resourceFileInfo.Length)
					};

					if (dgConstraintHelper.AppendItem(newFile))
					{
						REF_FILE_Entity refFile = resolutionHelper.Append_REF_FILE(fileName);
						RefFileHelper.SetContents(refFile, fileName);
						refFile.DESCRIPTION = ValidateLength(XSDFile.Description, 255, "Описание файла");
						string customStoragePrefix = String.Format(ObjectSendTimePrefix, "REF_FILE", refFile.ISN_REF_FILE);
						AssociationHelper.AssignUID(refFile.Ref.GetEntityName(), refFile.ISN_REF_FILE, XSDFile.UID, _ownerOrganizationRef.DUE);
						AssociationHelper.AssignUID("REF_FILE.ETAG", refFile.ISN_REF_FILE, XSDFile.eTag, _ownerOrganizationRef.DUE);
						CUSTOM_STORAGE_Helper.Save(customStoragePrefix, Enumerable.Repeat(_documentInfo.Header.Time.ToString(), 1), 128, refFile.ISN_REF_FILE.ToString());
						RegisterFileEDS(XSDFile, refFile, resolutionHelper);
						RegisterFileRestriction(XSDFile.Restriction, refFile);
						RegisterFileAccess(XSDFile.Access, refFile);
					}
				}
			}
		}

		/// <summary>
		/// Возвращает путь к файлу ресурса внутри каталога сообщения
		/// </summary>
		/// <param name="resource">Ресурс из паспорта</param>
		/// <returns>Путь к файлу ресурса</returns>
		protected string GetResourceFileName(ResourceInfo resource)
		{
			// Combines the message folder with the resource's unique name, then checks the full
			// path against the folder. A relative path of ".", one that climbs out through "..",
			// or one that is still rooted raises must-throw collision 11. Example: "../x.pdf"
			// stays "../x.pdf" and is refused, while "sub/x.pdf" passes.
			string fileName = Path.Combine(_messageDirectory, resource.UniqueName);
			string baseDirectory = Path.GetFullPath(Path.Combine(_messageDirectory, "."));
			string relativePath = Path.GetRelativePath(baseDirectory, Path.GetFullPath(fileName));
			if (relativePath == "." ||
				relativePath == ".." ||
				relativePath.StartsWith(".." + Path.DirectorySeparatorChar) ||
				relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
				Path.IsPathRooted(relativePath))
			{
				Collision(11, "Файл не найден: " + resource.UniqueName, true);
			}

			return fileName;
		}

        /// <summary>
        /// Проверка реквизитов с помощью расширения
        /// </summary>
        public void RegisterExpansion()
        {
            // Each registered expansion extension receives the passport and the card.
            var extList = ExtensionManager.Instance.Get<IExpansionExtension>();
            foreach (var ext in extList)
            {
                ext.FillDocument(_documentInfo, this._docRcHelper.DocRc);
            }
        }

		/// <summary>
		/// Конфликтная ситуация при регистрации
		/// </summary>
		/// <param name="code">Код конфликтной ситуации</param>
		/// <param name="info">Дополнительная информация к конфликту</param>
		/// <param name="mustThrow">Необходимо ли прервать регистрацию</param>
		/// <returns></returns>
		protected new int Collision(int code, string info, bool mustThrow)
		{
            // Messages get the repeat-receipt prefix when this registration was started with one
            // of the three second-receiving codes; otherwise the prefix is empty.
            string prefix = _collisionCode == (int)SevCollisionCode.SecondReceiving || _collisionCode == (int)SevCollisionCode.SecondReceivingRejected_DEP || _collisionCode == (int)SevCollisionCode.SecondReceivingRejected_USER ? "Повторное получение документа по СЭВ" : string.Empty;
			// The handler is cast to SevCollisionHandler; its return value is the answer that
			// RegisterTask checks for the chief fallback.
			return ((SevCollisionHandler)CollisionHandler).Collision(code, prefix, info, mustThrow);
		}

		protected new StringBuilder CollisionLog
		{
			// Register attaches this log to the card when it is not empty.
			get { return CollisionHandler.CollisionLog; }
		}
	}
}
