/*
 * Applies a repeated incoming message to a card that is already registered, working step by step
 * on the one card entity loaded in the constructor. Update runs the steps in a fixed order: the
 * correspondent's number and date, the own organisation's addressees, rubrics, then files and
 * tasks (the last two only when the update rule enables them), then RegisterExpansion. An accepted
 * change raises _applied. Most items that cannot be found or are refused go into _result and
 * _protocol and raise _missed. Nothing is saved unless _applied is above zero; the two counters
 * then decide the final state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo.Sev.Service
{
	/// <summary>
	/// Досылка реквизитов: применяет повторное сообщение к уже зарегистрированной РК. Новые поручения,
	/// файлы и рубрики регистрируются средствами <see cref="DocumentRegistrationFillHelper"/>; то, что не
	/// найдено или не принято, попадает в результат и в протокол вместо коллизии.
	/// </summary>
	internal class UpdateDocumentFillHelper : DocumentRegistrationFillHelper
	{
		/// <summary>
		/// Read only by Text. When true, text that is too long is cut to fit instead of being
		/// passed to ValidateLength.
		/// </summary>
		private readonly bool _isManualUpdate;
		/// <summary>
		/// Collects every person, department, organisation, rubric and file that was not applied.
		/// Update sets its State last and returns it.
		/// </summary>
		private readonly SevDocumentUpdateResult _result = new SevDocumentUpdateResult();
		/// <summary>
		/// The card-level protocol (type DOC). Update writes it only when at least one change was
		/// applied and the protocol reports Changed.
		/// </summary>
		private readonly SevProtocolFile _protocol;
		/// <summary>
		/// The sender organisation's short name. It is used both for the card protocol and for each
		/// per-resolution log built in UpdateTask.
		/// </summary>
		private readonly string _sender;
		/// <summary>
		/// TaskIDs registered as new resolutions. After the card is saved, each one gets its task's
		/// UID bound to the resolution stored under that ID in _registeredResolutions.
		/// </summary>
		private readonly List<string> _newTasks = new List<string>();
		/// <summary>
		/// TaskIDs registered as a new version because the existing resolution already has an
		/// executor's report. Each one has an entry in _versionOf, and Update gives it a UID
		/// binding just as it does for _newTasks.
		/// </summary>
		private readonly List<string> _versionTasks = new List<string>();
		/// <summary>
		/// Maps a TaskID to the resolution its new version replaces. WriteVersionProtocols reads
		/// it.
		/// </summary>
		private readonly Dictionary<string, RESOLUTION_Entity> _versionOf = new Dictionary<string, RESOLUTION_Entity>();
		/// <summary>
		/// The number of changes applied. When it is zero, Update saves nothing and the state is
		/// None.
		/// </summary>
		private int _applied;
		/// <summary>
		/// The number of items not applied. When _applied is above zero, any missed item turns Full
		/// into Partial.
		/// </summary>
		private int _missed;

		/// <summary>
		/// Создает обработчик досылки для РК <paramref name="docID"/>.
		/// </summary>
		/// <param name="isManualUpdate">Ручная досылка (правило по умолчанию): длинный текст обрезается без коллизии.</param>
		internal UpdateDocumentFillHelper(long docID, DocumentInfo documentInfo, DocumentReceiveRuleConfig config,
			string messageDirectory, DEPARTMENT_Entity owner, ORGANIZ_CL_Ref senderRef, bool isManualUpdate, int collisionCode)
			: base(documentInfo, new DOC_RC_Ref(docID).Entity.DUE_DOCGROUP, config, messageDirectory, owner, senderRef, collisionCode)
		{
			UserContext.Current.ReLoad();
			_isManualUpdate = isManualUpdate;
			// Single throws when the message has no main document or more than one.
			_mainDocument = documentInfo.DocumentList.Document.Single(d => d.MainDocument);
			// Every Update step edits this same entity. Update saves it only at the end, through
			// _docRcHelper.Changes.
			_docRcHelper.DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>(new DOC_RC_Ref(docID));
			_docRcHelper.User = UserContext.Current.USER_CL;
			// Starts empty for each update. UpdateTasks fills it with the resolutions that are
			// matched or registered in this run, so a task whose parent is not in it gets skipped.
			_registeredResolutions = new Dictionary<string, RESOLUTION_Ref>();
			_sender = documentInfo.Header.Sender.Contact.Organization.ShortName;
			_protocol = new SevProtocolFile(SevProtocolFileType.DOC, documentInfo.Header.Time, _sender, DateTime.Now, null);
		}

		/// <summary>
		/// Применяет сообщение к РК.
		/// </summary>
		/// <param name="uidList">Получает UID поручений, связанных с РК после досылки.</param>
		internal SevDocumentUpdateResult Update(List<string> uidList)
		{
			// Fetched once; every Update step below changes this same instance.
			DOC_RC_Entity doc = _docRcHelper.DocRc;
			UpdateNumber(doc);
			UpdateDocumentWho(doc);
			UpdateRubrics(doc);
			// When the rule turns the file part off, the message's files are neither applied nor
			// reported as missed.
			if (_config.UpdateParams.File.Use)
				UpdateFiles(doc);
			if (_config.UpdateParams.Task.Use)
				UpdateTasks(uidList);
			// Runs whether or not the steps above applied anything, and adds nothing to _applied
			// here.
			RegisterExpansion();

			// With no applied change nothing is written or saved, and the state comes out None
			// even when items were missed.
			if (_applied > 0)
			{
				// The card protocol is written through _docRcHelper before the card is put and
				// saved.
				if (_protocol.Changed)
					_protocol.WriteToProtocolFile(_docRcHelper);
				_docRcHelper.Changes.Put(doc);
				_docRcHelper.Changes.Save();
				// Runs after Save. Each TaskID must occur exactly once in the message's task list,
				// or Single throws.
				foreach (string taskID in _newTasks.Concat(_versionTasks))
				{
					Task task = _documentInfo.TaskList.Task.Single(t => t.TaskID == taskID);
					AssociationHelper.AssignUID(_registeredResolutions[taskID].GetEntityName(), _registeredResolutions[taskID].ISN_RESOLUTION, task.UID, _ownerOrganizationRef.DUE);
				}
				// Runs last, after the card and its new resolutions have been saved.
				WriteVersionProtocols();
			}
			// With _applied 3 and _missed 1 the state is Partial; with _applied 3 and _missed 0 it
			// is Full; with _applied 0 it is None whatever _missed holds.
			_result.State = _applied == 0 ? SevDocumentUpdateState.None
				: _missed > 0 ? SevDocumentUpdateState.Partial : SevDocumentUpdateState.Full;
			return _result;
		}

		/// <summary>
		/// Номер и дата документа у корреспондента (первый корреспондент РК).
		/// </summary>
		private void UpdateNumber(DOC_RC_Entity doc)
		{
			RegistrationInfo reg = _mainDocument.RegistrationInfo;
			// Only the correspondent with the lowest ORDERNUM is updated. When the card has no
			// correspondent, nothing happens.
			REF_CORRESP_Entity corresp = doc.REF_CORRESP_List.OrderBy(c => c.ORDERNUM).FirstOrDefault();
			// Skips the update when the message has no registration info or when both the number
			// and the date already match.
			if (reg == null || corresp == null || (corresp.CORRESP_NUM == reg.Number && corresp.CORRESP_DATE == reg.Date))
				return;
			// The old and new values go to the protocol before they are overwritten.
			_protocol.DocumentNumberChanged(corresp.CORRESP_NUM, reg.Number, corresp.CORRESP_DATE, reg.Date);
			corresp.CORRESP_NUM = Text(reg.Number, 64, "Исх. № документа");
			corresp.CORRESP_DATE = reg.Date;
			// Copies the stored value, which may have been cut to 64 characters, rather than
			// reg.Number.
			doc.SENDER_NUM = corresp.CORRESP_NUM;
			_applied++;
		}

		/// <summary>
		/// Кому: адресаты своей организации; ненайденные ДЛ и подразделения попадают в результат.
		/// </summary>
		private void UpdateDocumentWho(DOC_RC_Entity doc)
		{
			// Only recipients of the own organisation are considered. A contact with neither a
			// person nor a department is skipped without being counted.
			foreach (Contact contact in _documentInfo.Header.Recipient.Contact.Where(c => IsOwnerContact(c)))
			{
				if (contact.OfficialPerson == null && contact.Department == null)
					continue;
				// When a contact names both a person and a department, only the person is looked
				// up.
				DEPARTMENT_Entity dep = contact.OfficialPerson != null
					? GetOfficialPerson(contact, _ownerBranch) : GetDepartment(contact, _ownerBranch);
				if (dep == null)
				{
					if (contact.OfficialPerson != null)
					{
						_result.DocWhoMissingPerson.Add(contact.OfficialPerson);
						_protocol.DocumentWhoNotFound(contact.OfficialPerson);
					}
					else
					{
						_result.DocWhoMissingDepartment.Add(contact.Department);
						_protocol.DocumentWhoNotFound(contact.Department.Name);
					}
					_missed++;
				}
				else if (!doc.DOC_WHO_List.Exists(w => w.DUE_PERSON == dep.DUE))
				{
					_docRcHelper.Append_DOC_WHO(dep.Ref);
					_protocol.DocumentWhoAdded(dep.CLASSIF_NAME, _isCB);
					_applied++;
				}
			}
		}

		/// <summary>
		/// Рубрики: новые добавляются регистратором, ненайденные попадают в результат.
		/// </summary>
		private void UpdateRubrics(DOC_RC_Entity doc)
		{
			// With rubrics turned off in the rule, none are added or reported.
			if (!_config.Document.Rubric.Use)
				return;
			// Holds only rubrics that were found in the classifier and are not yet on the card.
			List<Rubric> toAdd = new List<Rubric>();
			foreach (Rubric rubric in _mainDocument.Rubric)
			{
				RUBRIC_CL_Entity found = GetClassif<RUBRIC_CL_Entity>(rubric.UID, rubric.Name);
				if (found == null)
				{
					_result.Rubrics.Add(rubric);
					_protocol.RubricNotFound(rubric.Name);
					_missed++;
				}
				else if (!doc.REF_RUBRIC_List.Exists(r => r.DUE_RUBRIC == found.DUE))
				{
					toAdd.Add(rubric);
				}
			}
			// The message's rubric list is replaced, so RegisterRubric sees only the new rubrics;
			// afterwards the document info keeps just those.
			_mainDocument.Rubric = toAdd;
			RegisterRubric();
			// Example: three rubrics in the message, one not found and one already on the card.
			// That leaves one in toAdd, so _applied goes up by 1 and _missed by 1.
			_applied += toAdd.Count;
		}

		/// <summary>
		/// Файлы РК: новые файлы и новые версии (другой eTag) файлов, полученных ранее.
		/// </summary>
		private void UpdateFiles(DOC_RC_Entity doc)
		{
			// Seeded with the card's existing files (isNew false), so the size checks and
			// AppendItem take them into account.
			DGFileConstraintHelper constraint = new DGFileConstraintHelper
			{
				Category = "DOC_RC",
				DueDocGroup = doc.DUE_DOCGROUP,
				SourceList = doc.REF_FILE_List.Select(rf => new FileItem { Isn = rf.ISN_REF_FILE, isNew = false, Name = rf.DESCRIPTION, Size = rf.FILESIZE }).ToList()
			};
			foreach (DeloFile xFile in _mainDocument.File)
			{
				// The REF_FILE ISNs bound to this file's UID for the own organisation. refFile is
				// the one among them that belongs to this card, or null for a file not seen
				// before.
				HashSet<long> known = new HashSet<long>(AssociationHelper.FileRef(xFile.UID, _ownerOrganizationRef.DUE).Select(r => r.ISN_REF_FILE));
				REF_FILE_Entity refFile = doc.REF_FILE_List.FirstOrDefault(f => known.Contains(f.ISN_REF_FILE));
				// A stored eTag equal to the message's eTag means the same version was already
				// received, so the file is skipped without being counted.
				if (refFile != null && AssociationHelper.Load("REF_FILE.ETAG", "ISN#" + refFile.ISN_REF_FILE)?.GLOBAL_ID == xFile.eTag)
					continue;

				ResourceInfo resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == xFile.ResourceID);
				string fileName = GetResourceFileName(resource);
				if (!File.Exists(fileName))
					Collision(11, "Файл не найден: " + fileName, true);
				// Isn is the UID's hash code, which serves only as the item's key in the
				// constraint helper.
				FileItem item = new FileItem { Isn = xFile.UID.GetHashCode(), Name = new FileInfo(fileName).Name, isNew = true, Size = RefFileHelper.CalculateRefFileSize(new FileInfo(fileName).Length) };
				FileName name = new FileName { Name = xFile.Description };
				// The access grade is looked up only when the file carries one.
				SECURITY_CL_Entity grade = xFile.Access == null ? null : GetClassif<SECURITY_CL_Entity>(xFile.Access.UID, xFile.Access.Name, true, null);

				// The checks run in order: extension, size, then confidentiality. The first one
				// that fails records the file, raises _missed once and skips it.
				if (!constraint.CheckFileExt(item))
				{
					_result.DocFileExtension.Add(name);
					_protocol.FileExtension(2, 4, xFile.Description);
					_missed++;
					continue;
				}
				if (!constraint.CheckFileSize(item))
				{
					_result.DocFileSize.Add(name);
					_protocol.FileSize(2, 5, xFile.Description);
					_missed++;
					continue;
				}
				// A confidential file is refused when the card itself has no confidential grade.
				if (grade != null && grade.CONFIDENTIONAL == 1 && doc.SECURITY_CL_Ref?.Entity?.CONFIDENTIONAL != 1)
				{
					_result.FileConfidentional.Add(name);
					_protocol.FileConfidentional(2, 6, xFile.Description);
					_missed++;
					continue;
				}

				// A new file must also fit when it is added to the constraint's set. It is then
				// appended to the card, locked, and bound to its UID.
				if (refFile == null)
				{
					if (!constraint.AppendItem(item))
					{
						_result.DocFileSize.Add(name);
						_protocol.FileSize(2, 5, xFile.Description);
						_missed++;
						continue;
					}
					refFile = _docRcHelper.Append_REF_FILE(fileName, null);
					refFile.LOCK_FLAG = 1;
					AssociationHelper.AssignUID(refFile.Ref.GetEntityName(), refFile.ISN_REF_FILE, xFile.UID, _ownerOrganizationRef.DUE);
					_protocol.FileAdded(xFile.Description, xFile.EDS.Any());
				}
				else
				{
					// For a new version, the existing signature rows are marked deleted;
					// RegisterFileEDS below then registers the signatures that came with the
					// message.
					refFile.REF_FILE_EDS_List.ForEach(eds => eds._State = EntityStateEnum.Deleted);
					_protocol.FileVersionAdded(xFile.Description, xFile.EDS.Any());
				}
				// The contents are replaced whether the file is new or a new version.
				RefFileHelper.SetContents(refFile, fileName);
				refFile.DESCRIPTION = Text(xFile.Description ?? item.Name, 255, "Описание файла");
				// Stores the eTag that the check at the top of the loop compares on the next
				// receipt.
				AssociationHelper.AssignUID("REF_FILE.ETAG", refFile.ISN_REF_FILE, xFile.eTag, _ownerOrganizationRef.DUE);
				CUSTOM_STORAGE_Helper.Save(string.Format(ObjectSendTimePrefix, "REF_FILE", refFile.ISN_REF_FILE),
					Enumerable.Repeat(_documentInfo.Header.Time.ToString(), 1), 128, refFile.ISN_REF_FILE.ToString());
				RegisterFileEDS(xFile, refFile, _docRcHelper);
				RegisterFileRestriction(xFile.Restriction, refFile);
				RegisterFileAccess(xFile.Access, refFile);
				// A file with a deleted grade is still applied; only the result and the protocol
				// note the grade.
				if (grade != null && grade.DELETED == 1)
				{
					_result.DeletedFileSecurity = grade.CLASSIF_NAME;
					_protocol.FileSecure(grade.CLASSIF_NAME, xFile.Description);
				}
				_applied++;
			}
		}

		/// <summary>
		/// Поручения: новые регистрируются, полученные ранее редактируются, а содержащие отчет
		/// исполнителя добавляются в новой редакции. Родитель обрабатывается раньше потомков.
		/// </summary>
		private void UpdateTasks(List<string> uidList)
		{
			List<Task> tasks = _documentInfo.TaskList.Task;
			HashSet<string> done = new HashSet<string>();
			// Local recursion ensures a parent is processed before its children. done is filled
			// before the recursion, so each task runs once and a cycle cannot loop.
			void Process(Task task)
			{
				if (!done.Add(task.TaskID))
					return;
				// An empty parent ID marks a top-level task. task.Parent itself must not be null.
				string parentID = string.IsNullOrEmpty(task.Parent.TaskID) ? null : task.Parent.TaskID;
				// A parent ID that is not in the message finds no task. The check below then skips
				// the child, because _registeredResolutions only holds resolutions from this run.
				Task parent = parentID == null ? null : tasks.FirstOrDefault(t => t.TaskID == parentID);
				if (parent != null)
					Process(parent);
				// A skipped task is not counted in _missed and its UID is not returned, and the
				// same applies to all of its descendants.
				if (parentID != null && !_registeredResolutions.ContainsKey(parentID))
					return; // родитель не принят – поручение пропускается

				// An earlier resolution counts only when it is bound to the task's UID and belongs
				// to this card.
				RESOLUTION_Entity res = AssociationHelper.ResolutionRef(task.UID, _ownerOrganizationRef.DUE)
					.Select(r => EntityHelper.LoadForEdit<RESOLUTION_Entity>(r))
					.FirstOrDefault(r => r != null && r.ISN_REF_DOC == _docRcHelper.DocRc.ISN_DOC);
				// Called for new and existing tasks alike. It also removes refused executors and
				// files from the task.
				if (!ResolveTask(task, out List<DEPARTMENT_Entity> executors))
					return;
				if (res == null)
				{
					RegisterTask(task, parentID);
					_newTasks.Add(task.TaskID);
					_protocol.ResolutionAdded(AuthorName(task), task.Author?.SignDate);
					_applied++;
				}
				else
				{
					// Registered before editing, so that children can find their parent even when
					// UpdateTask finds nothing to change.
					_registeredResolutions[task.TaskID] = res.Ref;
					UpdateTask(task, executors, res, parentID);
				}
				// Receives the UIDs of new and existing tasks, including those that were
				// unchanged.
				uidList.Add(task.UID);
			}
			tasks.ForEach(Process);
		}

		/// <summary>
		/// Проверяет автора, исполнителей и файлы поручения до регистрации: ненайденные исполнители и
		/// не прошедшие ограничения файлы исключаются из поручения и попадают в результат.
		/// </summary>
		/// <returns>false, если не найден автор резолюции.</returns>
		private bool ResolveTask(Task task, out List<DEPARTMENT_Entity> deps)
		{
			deps = new List<DEPARTMENT_Entity>();
			// The author is checked only for an Assignment whose author names a person. An author
			// who is not found drops the whole task.
			if (task.Type == TaskType.Assignment && task.Author?.Contact?.OfficialPerson != null && Resolve(task.Author.Contact) == null)
				return false;

			List<Executor> executors = new List<Executor>();
			List<OfficialPerson> repeated = new List<OfficialPerson>();
			HashSet<string> dues = new HashSet<string>();
			// An unresolved executor is dropped, and Resolve has already recorded it. A second
			// executor with the same DUE goes to repeated and is not counted in _missed.
			foreach (Executor exec in task.Executor)
			{
				DEPARTMENT_Entity dep = Resolve(exec.Contact);
				if (dep == null)
					continue;
				if (!dues.Add(dep.DUE))
				{
					// A repeated executor without a person is reported under the department's name
					// as FIO.
					repeated.Add(exec.Contact.OfficialPerson ?? new OfficialPerson { FIO = dep.CLASSIF_NAME });
					continue;
				}
				executors.Add(exec);
				deps.Add(dep);
			}
			if (repeated.Any())
			{
				_result.RepeatedExecutor.AddRange(repeated);
				_protocol.RepeatedExecutor(repeated);
			}
			// Replaced in place, so the order of task.Executor matches deps. UpdateTask relies on
			// this when it pairs executors[i] with task.Executor[i].
			task.Executor = executors;

			// Has no SourceList, so each file is checked on its own rather than against files the
			// resolution already has.
			DGFileConstraintHelper constraint = new DGFileConstraintHelper { Category = "RESOLUTION", DueDocGroup = _docRcHelper.DocRc.DUE_DOCGROUP };
			task.File = task.File.Where(f =>
			{
				ResourceInfo resource = _documentInfo.Header.ResourceList.Resource.SingleOrDefault(r => r.UID == f.ResourceID);
				FileInfo info = new FileInfo(GetResourceFileName(resource));
				// A resource file that is missing gets size 0, so it fails only if its extension
				// fails.
				FileItem item = new FileItem { Isn = f.UID.GetHashCode(), Name = info.Name, isNew = true, Size = info.Exists ? RefFileHelper.CalculateRefFileSize(info.Length) : 0 };
				if (!constraint.CheckFileExt(item))
					_result.ResFileExtension.Add(new FileName { Name = f.Description });
				else if (!constraint.CheckFileSize(item))
					_result.ResFileSize.Add(new FileName { Name = f.Description });
				else
					return true;
				_missed++;
				return false;
			}).ToList();
			return true;
		}

		/// <summary>
		/// Находит ДЛ своей организации или контакт чужой; ненайденное попадает в результат и протокол.
		/// </summary>
		private DEPARTMENT_Entity Resolve(Contact contact)
		{
			// An organisation that is not found is recorded and counted in _missed.
			ORGANIZ_CL_Ref org = GetOrganization(contact);
			if (org == null)
			{
				_result.Organization.Add(contact.Organization);
				_protocol.OrganizationNotFound(contact.Organization);
				_missed++;
				return null;
			}
			// For another organisation, its contact is mapped to a department. A contact that is
			// not found returns null here without being recorded.
			if (!IsOwnerOrganization(org.DUE))
			{
				CONTACT_Ref contactRef = GetContact(org, contact);
				return contactRef == null ? null : ClassifHelper.Contact2Department(contactRef).Entity;
			}
			// OwnerIsExternalExecutor is set even when no chief is found and null is returned.
			if (contact.OfficialPerson == null && contact.Department == null)
			{
				// Исполнитель – своя организация: заменяется на начальника организации.
				_result.OwnerIsExternalExecutor = true;
				DEPARTMENT_Entity chief = GetDepartmentChiefFromOrganiz(org.DUE);
				if (chief != null)
					_protocol.ContactChanged(contact.Organization, chief.CLASSIF_NAME);
				return chief;
			}
			// The person is searched under the department linked to the own organisation.
			DEPARTMENT_Entity dep = GetOfficialPerson(contact, org.DUE.GetDepartmentLinkFromOrganization(), true);
			// A person who is not found is recorded and counted, and dep stays null as the return
			// value.
			if (dep == null)
			{
				_result.OfficialPerson.Add(contact.OfficialPerson);
				_protocol.DepartmentNotFound(contact.OfficialPerson);
				_missed++;
			}
			else if (dep.DELETED == 1)
			{
				_result.HasDeletedExecutor = true;
				_protocol.ExecutorDeleted(contact.Organization, contact.OfficialPerson);
				_missed++;
				return null;
			}
			return dep;
		}

		/// <summary>
		/// Изменяет поручение, полученное ранее, или добавляет его новую редакцию, если на поручении
		/// уже есть отчет исполнителя.
		/// </summary>
		private void UpdateTask(Task task, List<DEPARTMENT_Entity> executors, RESOLUTION_Entity res, string parentID)
		{
			// Normalised and length-checked before comparing, so the comparison uses the same
			// value that would be stored.
			string text = Text(NormalizeText(task.Text), 2000, "Текст поручения");
			DateTime? plan = task.Control?.Deadline;
			DateTime? signDate = task.Author?.SignDate;
			List<REPLY_Entity> replies = res.REPLY_List;
			// Example: replies for A and B with executors A and C gives true, because C has no
			// reply. Executors A and B in any order give false.
			bool executorsChanged = executors.Count != replies.Count || executors.Any(d => !replies.Exists(r => r.DUE == d.DUE));
			HashSet<long> knownFiles = new HashSet<long>(res.REF_FILE_List.Select(f => f.ISN_REF_FILE));
			// Only files not yet bound to any file of this resolution count as new.
			List<DeloFile> newFiles = task.File.Where(f => !AssociationHelper.FileRef(f.UID, _ownerOrganizationRef.DUE).Any(r => knownFiles.Contains(r.ISN_REF_FILE))).ToList();
			// A missing sign date is never a change, and the item number is compared only for
			// Check tasks.
			bool changed = text != res.RESOLUTION_TEXT || plan != res.PLAN_DATE || (signDate != null && signDate != res.RESOLUTION_DATE)
				|| (task.Type == TaskType.Check && task.Number != res.ITEM_NUMBER);
			// An unchanged task adds nothing to _applied or the protocol.
			if (!changed && !executorsChanged && newFiles.Count == 0)
				return;

			// A reply that has a date or text marks a report. The resolution is then left as it
			// is, and a new one is registered in its place under the same TaskID.
			if (replies.Exists(r => r.REPLY_DATE != null || !string.IsNullOrEmpty(r.REPLY_TEXT)))
			{
				// Поручение с отчетом исполнителя недоступно для редактирования – новая редакция.
				_registeredResolutions.Remove(task.TaskID);
				RegisterTask(task, parentID);
				_versionTasks.Add(task.TaskID);
				_protocol.ResolutionVersionAdded(AuthorName(task), signDate);
				_versionOf[task.TaskID] = res;
				_applied++;
				return;
			}

			// Otherwise the resolution is edited in place, and each change is written to its own
			// RES log.
			RESOLUTION_Helper resHelper = _docRcHelper.CreateResolutionHelper(res);
			SevProtocolFile log = new SevProtocolFile(SevProtocolFileType.RES, _documentInfo.Header.Time, _sender, DateTime.Now, null);
			if (signDate != null && signDate != res.RESOLUTION_DATE)
			{
				log.DateChanged(res.RESOLUTION_DATE, signDate);
				res.RESOLUTION_DATE = signDate;
			}
			if (task.Type == TaskType.Check && task.Number != res.ITEM_NUMBER)
			{
				log.ItemNumberChanged(res.ITEM_NUMBER, task.Number);
				res.ITEM_NUMBER = Text(task.Number, 64, "Пункт №");
			}
			if (text != res.RESOLUTION_TEXT)
			{
				log.TextChanged(res.RESOLUTION_TEXT, text);
				res.RESOLUTION_TEXT = text;
			}
			if (plan != res.PLAN_DATE)
			{
				log.PlanDateChanged(res.PLAN_DATE, plan);
				res.PLAN_DATE = plan;
			}
			// Only executors without a reply are added. MAIN_FLAG is 1 when the matching message
			// executor is responsible.
			for (int i = 0; i < executors.Count; i++)
			{
				if (replies.Exists(r => r.DUE == executors[i].DUE))
					continue;
				REPLY_Entity reply = resHelper.Append_REPLY_Department(executors[i].Ref);
				reply.MAIN_FLAG = Convert.ToInt32(task.Executor[i].Responsible);
				log.ExecutorAdded(executors[i].CLASSIF_NAME, task.Executor[i].Responsible);
			}
			// The Added check keeps the replies just appended. ToList takes a snapshot before
			// states are changed.
			foreach (REPLY_Entity reply in replies.Where(r => r._State != EntityStateEnum.Added && !executors.Exists(d => d.DUE == r.DUE)).ToList())
			{
				reply._State = EntityStateEnum.Deleted;
				log.ExecutorRemoved(reply.PERSON_Ref.Entity?.CLASSIF_NAME, reply.MAIN_FLAG == 1);
			}
			if (newFiles.Count > 0)
			{
				// A temporary task carrying only the new files, so that files already bound are
				// not registered twice.
				RegisterTaskFiles(resHelper, new Task { TaskID = task.TaskID, File = newFiles });
				log.FileAdded(string.Join(", ", newFiles.Select(f => f.Description)), false);
			}
			if (log.Changed)
				log.WriteToProtocolFile(resHelper);
			// Put into the card's Changes, so it is saved together with the card in Update.
			_docRcHelper.Changes.Put(res);
			_protocol.ResolutionChanged(AuthorName(task), signDate);
			_applied++;
		}

		/// <summary>
		/// На каждую новую редакцию поручения кладется протокол о том, какое поручение она заменяет.
		/// </summary>
		private void WriteVersionProtocols()
		{
			// A separate Changes, saved after the card's save. Each new version is loaded by the
			// ref that registration left in _registeredResolutions.
			Changes changes = new Changes();
			foreach (string taskID in _versionTasks)
			{
				RESOLUTION_Entity old = _versionOf[taskID];
				RESOLUTION_Helper resHelper = _docRcHelper.CreateResolutionHelper(EntityHelper.LoadForEdit<RESOLUTION_Entity>(_registeredResolutions[taskID]));
				// The protocol on the new version records the replaced resolution's author, item
				// number, date and ISN.
				new SevProtocolFile(old.AUTHOR_Ref?.Entity?.CLASSIF_NAME, old.ITEM_NUMBER, old.RESOLUTION_DATE, old.ISN_RESOLUTION).WriteToProtocolFile(resHelper);
				changes.Put(resHelper.Res);
			}
			changes.Save();
		}

		/// <summary>
		/// Returns the author person's FIO, or else the author organisation's short name, or else
		/// null.
		/// </summary>
		private static string AuthorName(Task task)
		{
			return task.Author?.Contact?.OfficialPerson?.FIO ?? task.Author?.Contact?.Organization?.ShortName;
		}

		/// <summary>
		/// При ручной досылке длинный текст обрезается без коллизии 53.
		/// </summary>
		private string Text(string text, int length, string fieldName)
		{
			// Example: manual update, limit 64, text of 70 characters. The first 61 characters
			// plus "..." give exactly 64.
			return _isManualUpdate && text != null && text.Length > length
				? text.Substring(0, length - 3) + "..."
				: ValidateLength(text, length, fieldName);
		}
	}
}
