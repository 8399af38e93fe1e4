using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Briraria.Delo.Common;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo96.Api.Security;

namespace Briraria.Delo.Sev
{
	/// <summary>
	/// Представляет класс, осуществляющий экспорт пакета данных ДЕЛО СЭВ.
	/// Для формирования пакета требуется создать необходимый набор выходных объектов и выполнить их сохранение в указанный каталог.
	/// Пример использования класса описан в 0002.0049.15000.00013_Прикладной интерфейс ДЕЛО СЭВ.doc ч.3 п.10.2
	/// </summary>
	public class ExportBuilder
	{
		private object _passport;
		private List<Delo.XSD.ResourceInfo> _resourceList;
		private List<Delo.XSD.Document> _documentList;
		private List<Delo.XSD.Task> _taskList;

		private DELO_OWNER_Entity _deloOwner;
		private ORGANIZ_CL_Entity _ownerOrganiz;
		public const string FileETagObjectName = "REF_FILE.ETAG";

		/// <summary>
		/// Linked documents and projects are loaded with edit options.
		/// </summary>
		private static LoadOptions _linkedLoadOptions = LoadOptions.ForEdit;

		/// <summary>
		/// Holds the document being exported for the lifetime of one Export call; nested code such
		/// as tasks and file filters reads it.
		/// </summary>
		private DOC_RC_Helper _currentDocHlpr; // создаётся на время согласования контрола выгружаемого документа, к которому мы обращаемся из контролов ГО, вроде REF_SEND

		public DELO_OWNER_Entity DeloOwner => _deloOwner;
		public ORGANIZ_CL_Entity OwnerOrganiz { get => _ownerOrganiz; set => _ownerOrganiz = value; }
		public USER_CL_Entity AccessibleToWho { get; set; }
		public bool FilterAR { get; set; }
		public bool CheckLinkedOrganiz { get; set; }

		private int _exportVersion { get; set; }

		private void InitExportBuilder(object passport, string passportName, int exporVersion)
		{
			_deloOwner = new DELO_OWNER_Ref().Entity;
			if (!string.IsNullOrEmpty(_deloOwner.DUE_ORGANIZ))
				_ownerOrganiz = _deloOwner.ORGANIZ_Ref.Entity;
			_exportVersion = exporVersion;
			CheckLinkedOrganiz = false;

			_passport = passport;

			var exportInfo = passport as Delo.XSD.IExportInfo;
			if (exportInfo != null)
			{
				_resourceList = exportInfo.GetResourceList();
				_documentList = exportInfo.GetDocumentList();
				_taskList = exportInfo.GetTaskList();
			}
			else
			{
				var repInfo = passport as Delo.XSD.ReportInfo;
				if (repInfo != null)
				{
					_resourceList = repInfo.Header.ResourceList.Resource;
					_documentList = repInfo.DocumentList.Document;
					_taskList = repInfo.TaskList.Task;
				}
				else
				{
					var docInfo = passport as Delo.XSD.DocumentInfo;
					if (docInfo != null)
					{
						_resourceList = docInfo.Header.ResourceList.Resource;
						_documentList = docInfo.DocumentList.Document;
						_taskList = docInfo.TaskList.Task;
					}
					else throw AppTrace.Err("Работа с паспортом такого типа не поддерживается. Type='{0}'", passport.GetType());
				}
			}

			// Resource UID 0 is reserved for the package file itself: Save looks it up with
			// Single, so exactly one entry with UID 0 must exist. An existing entry is renamed
			// rather than duplicated.
			if (_resourceList.Exists(ri => ri.UID == 0))
				_resourceList.Find(ri => ri.UID == 0).UniqueName = passportName;
			else
				_resourceList.Add(new Delo.XSD.ResourceInfo { UID = 0, UniqueName = passportName });

			AccessibleToWho = UserContext.Current.USER_CL;
		}

		public ExportBuilder(object passport, string passportName)
		{
			InitExportBuilder(passport, passportName, 1);
		}

		public ExportBuilder(object passport, string passportName, int exporVersion)
		{
			InitExportBuilder(passport, passportName, exporVersion);
		}

		/// <summary>
		/// Метод выгружает документ, спецификацию или паспорт проекта.
		/// Будет выгружен выполняемый данной функцией документ и события по нему. Если данный документ имеет выполяемый спец или выполняемый проект, они все равно будут игнорироваться, и не попадут в выгрузку.
		/// Если пользователь имеет права на выгружасмый объект, из коллекции выгружаемых разделов будут удалены все разделы содержащие информацию, не видимую пользователю(как правило, надо указывать пользователя).
		/// Если выгружаемый документ не виден пользователю, он будет пропущен и не попадёт в экспорт.
		/// </summary>
		/// <param name="docRc">Документ типа DOC_RC.</param>
		public string Export(DOC_RC_Entity docRc)
		{
			return Export(docRc, true);
		}

		/// <summary>
		/// Метод выгружает документ, спецификацию или паспорт проекта.
		/// Будет выгружен выполняемый данной функцией документ и события по нему. Если данный документ имеет выполяемый спец или выполняемый проект, они все равно будут игнорироваться, и не попадут в выгрузку.
		/// Если пользователь имеет права на выгружасмый объект, из коллекции выгружаемых разделов будут удалены все разделы содержащие информацию, не видимую пользователю(как правило, надо указывать пользователя).
		/// Если выгружаемый документ не виден пользователю, он будет пропущен и не попадёт в экспорт.
		/// </summary>
		/// <param name="docRc">Документ типа DOC_RC.</param>
		/// <param name="isMainDocument">Указывает, что данный документ должен быть помечен как основной. Метод НЕ проверяет детей данного документа на наличие выполняемых документов.</param>
		public string Export(DOC_RC_Entity docRc, bool isMainDocument)
		{
			// Only one export may run at a time because _currentDocHlpr holds the document being
			// exported and nested calls read it; it is reset in finally.
			if (_currentDocHlpr != null) AppTrace.Err("Рекурсивная выгрузка объектов! Ошибка программиста.");
			_currentDocHlpr = new DOC_RC_Helper { DocRc = docRc, User = AccessibleToWho };
			try
			{
				var doc = GetOrCreateDocument(docRc, isMainDocument);
				// Resolutions and their tasks are exported only for the main document; for a
				// non-main document only the document card is written.
				if (isMainDocument)
					foreach (var res in _currentDocHlpr.ResolutionTreeHelper.GetItems(ResolutionKind.ItemAll))
						CreateTask(res, doc);
				return doc.DocumentID;
			}
			finally { _currentDocHlpr = null; }
		}

		/// <summary>
		/// Метод выгружает резолюцию, совместно с принадлежащим ей документом, но без ДКПР(кроме действий по резолюции).
		/// Документ не отмечается как основной, и не экспортируется в случае, если пользователь не имеет к нему доступа.
		/// </summary>
		/// <param name="res">Резолюция.</param>
		public string Export(RESOLUTION_Entity res)
		{
			// Same guard as the document export; here it throws instead of only tracing.
			if (_currentDocHlpr != null) throw AppTrace.Err("Рекурсивная выгрузка объектов! Ошибка программиста.");
			_currentDocHlpr = new DOC_RC_Helper { DocRc = res.DOC_Ref.Entity, User = AccessibleToWho };
			try
			{
				var doc = GetOrCreateDocument(_currentDocHlpr.DocRc, false);
				var task = CreateTask(res, doc);
				return task.TaskID;
			}
			finally { _currentDocHlpr = null; }
		}

		/// <summary>
		/// Метод выгружает проект документа и помечает его как основной.
		/// </summary>
		/// <param name="prj">Проект.</param>
		public string Export(PRJ_RC_Entity prj)
		{
			return Export(prj, true);
		}

		/// <summary>
		/// Метод выгружает проект документа.
		/// Проект может быть отмечен как основной. Допускается выгрузка только последней версии проекта.
		/// </summary>
		/// <param name="prj">Проект.</param>
		/// <param name="isMainDocument">Указывает, что данный документ должен быть помечен как основной.</param>
		public string Export(PRJ_RC_Entity prj, bool isMainDocument)
		{
			if (prj.CURRENT_FLAG != 1)
				throw AppTrace.Err("Недопустимо выгружать данные проекта не последней версии.");
			return CreateProject(prj, isMainDocument).DocumentID;
		}

		/// <summary>
		/// Метод выгружает все файлы выгружаемых объектов в указанный каталог
		/// </summary>
		/// <param name="exportDir">Каталог для выгрузки файлов.</param>
		public void ExportFileContents(string exportDir)
		{
			ExportFileContents((resourceName, isn, isRefFile) =>
			{
				var path = Path.Combine(exportDir, resourceName);

				if (isRefFile)
					using (var file = File.Open(path, FileMode.CreateNew))
						RefFileHelper.OpenFile(new REF_FILE_Ref(isn), file);
				else
				{
					// Signature bytes are read through the GET_EDS_DATA query; the result is cast
					// to byte[], so any other type throws.
					var edsData = WorkContext.Current.Head.FetchScalar("GET_EDS_DATA", isn);
					File.WriteAllBytes(path, (byte[])edsData);
				}
			});
		}

		/// <summary>
		/// Метод выгружает все файлы выгружаемых объектов с помощью делегата
		/// </summary>
		/// <param name="dataWriter">Делегат, выполняющий запись файла.
		/// Параметры делегата:[string] - полное имя записываемого в паспорт ресурса (имя файла).[long] - ISN_REF_FILE или ISN_REF_FILE_EDS записываемого объекта.[bool] - файл являетя записью объекта REF_FILE или REF_FILE_EDS.</param>
		public void ExportFileContents(Action<string, long, bool> dataWriter)
		{
			// выгружаемые файлы - 
			var files = from Delo.XSD.Document d in _documentList from Delo.XSD.DeloFile file in d.File select file;
			// Approval and executor files keep their owner so the owner's name can prefix the
			// resource file name.
			var approvalFiles = from Delo.XSD.Document d in _documentList from Delo.XSD.Approval ap in d.Approval from Delo.XSD.DeloFile f in ap.File select new { f, ap };
			var taskFiles = from Delo.XSD.Task t in _taskList from Delo.XSD.DeloFile f in t.File select f;
			var execFiles = from Delo.XSD.Task t in _taskList from Delo.XSD.Executor e in t.Executor from Delo.XSD.DeloFile f in e.File select new { f, e };

			// создание ресурсов у documents
			foreach (var f in files)
				CreateResource(dataWriter, f, null); // получатели подписей ознакомления не указаны (общие факсимиля)
			// создание ресурсов у approvals
			foreach (var approvalFile in approvalFiles)
				CreateResource(dataWriter, approvalFile.f, approvalFile.ap.Contact);	// указаны получатели подписей ознакомления
			// создание ресурсов у tasks
			foreach (var f in taskFiles)
				CreateResource(dataWriter, f, null);// получатели подписей исполнения не указаны (общие факсимиля)
			// создание ресурсов у reply
			foreach (var execFile in execFiles)
				CreateResource(dataWriter, execFile.f, execFile.e.Contact);	// указаны получатели подписей исполнения
		}

		public void Save(string exportDir)
		{
			Save(exportDir, null);
		}

		public void Save(string exportDir, XmlSerializer serializer)
		{
			// Single needs exactly one UID 0 entry, which the constructor guarantees.
			var exportFilename = _resourceList.Single(rs => rs.UID == 0).UniqueName;

			SaveToFile(Path.Combine(exportDir, exportFilename), serializer);
		}

		private void SaveToFile(string filename, XmlSerializer serializer)
		{
			// Without a serializer the default helper serialization is used; with one, the file is
			// created or overwritten and opened exclusively.
			if (serializer == null)
				XmlSerializationHelper.SerializeToFile(_passport, filename);
			else
				using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					XmlSerializationHelper.SerializeToStream(_passport, stream, null, null, serializer);
				}
		}

		private Delo.XSD.Document GetOrCreateDocument(DOC_RC_Entity document, bool isMainDocument)
		{
			// Documents are matched by LID (the ISN_DOC). An entry already marked as main is
			// returned as is; a non-main entry is reused unless the caller now asks for a main
			// one, in which case a fresh full document is built and takes its place.
			var doc = _documentList.FirstOrDefault(d => d.LID == document.ISN_DOC.ToString());
			if (doc?.MainDocument == true) return doc;
			if (doc != null && !isMainDocument) return doc;
			var index = _documentList.IndexOf(doc);
			doc = CreateDocument(document, isMainDocument);
			if (index < 0) _documentList.Add(doc); else _documentList[index] = doc;
			return doc;
		}

		/// <summary>
		/// Метод выгружает документ и вложения по нему.
		/// </summary>
		/// <param name="document">Документ типа DOC_RC.</param>
		/// <param name="isMainDocument">Указывает, что данный документ должен быть помечен как основной. Метод НЕ проверяет детей данного документа на наличие выполняемых документов.</param>
		protected virtual Delo.XSD.Document CreateDocument(DOC_RC_Entity document, bool isMainDocument)
		{
			var doc_id = document.ISN_DOC.ToString();
			var resultDoc = new Delo.XSD.Document
			{
				UID = TryGetUID(document.ISN_DOC, nameof(DOC_RC)), // DELO96.5
				LID = doc_id,
				DocumentID = doc_id,
				Type = GetDocumentType(document.KIND_DOC),
				MainDocument = isMainDocument,
			};
			// если доступ не разрешен, то из этой таблицы в файл будет выгружена вся информация кроме Id и Type
			if (AccessibleToWho != null && !new DOC_RC_Helper { DocRc = document, User = AccessibleToWho }.CanView()) return resultDoc;

			resultDoc.RegistrationInfo = CreateRegistrationInfo(document.FREE_NUM, document.DOC_DATE);// РКП
			resultDoc.Author = CreateAuthor(document);
			resultDoc.Group = CreateGroup(document);

			// Non-main documents carry only registration, author and group; the rest of the card
			// belongs to the main document.
			if (!isMainDocument) return resultDoc;

			resultDoc.Access = CreateAccess(document);
			resultDoc.Consists = document.CONSISTS;
			resultDoc.Annotation = document.ANNOTAT;
			resultDoc.Note = document.NOTE;
			// The collective flag is taken only for citizens' letters and only when the field is
			// filled.
			if (document.KIND_DOC == KIND_DOC.COLLECTIVE_LETTER)
				if (document.ISCOLLECTIVE.HasValue)//коллективное, только для входящего документа 
					resultDoc.Collective = document.ISCOLLECTIVE.Value == 1;
			resultDoc.Rubric = CreateRubric(document);
			resultDoc.File = CreateFile(document);
			resultDoc.Visa = CreateVisa(document);
			resultDoc.Addressee = CreateAddressee(document);
			resultDoc.Writer = CreateWriter(document);
			resultDoc.AdditionalField = CreateAdditionalField(document);
			resultDoc.Link = CreateLink(document);
			// Accompanying letters and the electronic-document flag exist only in format version 7
			// and above.
			if (_exportVersion >= 7)
			{
				resultDoc.AccompDoc = CreateAccompDoc(document);
				resultDoc.EDocument = (Delo.XSD.EDocument)document.E_DOCUMENT.GetValueOrDefault();
			}

			return resultDoc;
		}

		protected Delo.XSD.DocumentType GetDocumentType(KIND_DOC kind)
		{
			// Only incoming, citizens' letter and outgoing kinds map to an exchange type; any
			// other kind throws, so such documents cannot be exported.
			switch (kind)
			{
				case KIND_DOC.COLLECTIVE_LETTER:
				case KIND_DOC.INCOMING_LETTER:
					return Delo.XSD.DocumentType.Incomong;
				case KIND_DOC.OUTCOMING_DOCUMENT:
					return Delo.XSD.DocumentType.Outgoing;
				case KIND_DOC.UNKNOWN:
				default:
					throw new NotImplementedException($"Тип документа не поддерживается: {kind}.");
			}
		}

		/// <summary>
		/// Метод создает РКП в соответствии с классификатором ПП-04.01.003 раздел 7
		/// </summary>
		/// <param name="num">Номер присвоенный документу в канцелярии.</param>
		/// <param name="date">Дата регистрации документа в канцелярии.</param>
		protected Delo.XSD.RegistrationInfo CreateRegistrationInfo(string num, DateTime? date)
		{
			return string.IsNullOrEmpty(num) || !date.HasValue ? null : new Delo.XSD.RegistrationInfo
			{
				Number = num,
				Date = date.Value
			};
		}

		protected List<Delo.XSD.DocumentAuthor> CreateAuthor(DOC_RC_Entity document)
		{
			switch (document.KIND_DOC)
			{
				case KIND_DOC.INCOMING_LETTER: return CreateAuthorInp(document);
				case KIND_DOC.COLLECTIVE_LETTER: return CreateAuthorLet(document);
				case KIND_DOC.OUTCOMING_DOCUMENT: return CreateAuthorOut(document);
				case KIND_DOC.UNKNOWN:
				default:
					throw new NotImplementedException($"Тип документа не поддерживается: {document.KIND_DOC}.");
			}
		}

		/// <summary>
		/// Метод создает автора для исходящего документа (132)
		/// </summary>
		/// <param name="document">Документ для которого создается автор.</param>
		protected List<Delo.XSD.DocumentAuthor> CreateAuthorOut(DOC_RC_Entity document)
		{
			// A setting switches the registration date of manually entered signers to the document
			// date.
			bool authorRegInfoDateFromDocument = WorkContext.Current.GetParam<string>(ToString() + ":DocumentList/Document/Author/RegistrationInfo/Date") == "DocumentDate";
			return document.DOC_SIGN_List.Select(ds =>
			{
				// A DUE_PERSON starting with "0." marks an author entered by hand; such authors
				// take the document's registration number instead of their own.
				bool isCustomAuthor = !string.IsNullOrEmpty(ds.DUE_PERSON) && ds.DUE_PERSON.StartsWith("0."); // Признак того, что автор введен в ручную
				// The non-short-circuit '|' evaluates both sides, which is harmless here since
				// both are plain booleans.
				string regNum = string.IsNullOrEmpty(ds.SIGN_NUM) | isCustomAuthor ? document.FREE_NUM : ds.SIGN_NUM;
				DateTime? regDate = !ds.SIGN_DATE.HasValue || isCustomAuthor && authorRegInfoDateFromDocument ? document.DOC_DATE : ds.SIGN_DATE;
				return new Delo.XSD.DocumentAuthor
				{
					Contact = CreateContact(ds.PERSON_Ref),
					RegistrationInfo = CreateRegistrationInfo(regNum, regDate)
				};
			}).Concat(
			document.REF_SOISP_List
				.Where(rs => !string.IsNullOrEmpty(rs.SOISP_NUM))
				.Select(rs =>
				{
					// A co-executor without its own date falls back to the document date.
					DateTime? date = rs.SOISP_DATE.HasValue ? rs.SOISP_DATE : document.DOC_DATE;
					return new Delo.XSD.DocumentAuthor
					{
						Contact = CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.SOISP_PERSON),
						RegistrationInfo = CreateRegistrationInfo(rs.SOISP_NUM, date),
					};
				})
			).ToList();
		}

		/// <summary>
		/// Метод создает автора для входящего документа (представленного в виде подготовленный на классификаторе ПП-04.01.002 см. 44.1 в формате ПП-04.01.003)
		/// </summary>
		/// <param name="document">Документ для которого создается автор.</param>
		protected List<Delo.XSD.DocumentAuthor> CreateAuthorInp(DOC_RC_Entity document)
		{
			// Only correspondents of kind 1 are authors of an incoming document; kind 2 entries
			// are accompanying letters, handled in CreateCorrespondent.
			return document.REF_CORRESP_List.Where(rc => rc.CORRESP_KIND == 1).Select(rc =>
			{
				return new Delo.XSD.DocumentAuthor
				{
					Contact = CreateContact(rc.ORGANIZ_Ref, rc.CONTACT_Ref, rc.CORRESP_SIGN),
					RegistrationInfo = CreateRegistrationInfo(rc.CORRESP_NUM, rc.CORRESP_DATE)
				};
			}).ToList();
		}

		/// <summary>
		/// Метод создает автора для входящего документа - обращения граждан (обработка тестового примера 2.83). Толко физические лица. 
		/// </summary>
		/// <param name="document">Документ для которого создается автор.</param>
		protected List<Delo.XSD.DocumentAuthor> CreateAuthorLet(DOC_RC_Entity document)
		{
			return document.REF_LETTER_List.Select(rl => new Delo.XSD.DocumentAuthor
			{
				PrivatePerson = CreatePrivatePerson(rl.CITIZEN_Ref.Entity)
			}).ToList();
		}

		/// <summary>
		/// Метод создает для документа информацию о Группе документа.
		/// </summary>
		/// <param name="document">Документ.</param>
		protected Delo.XSD.Group CreateGroup(DOC_RC_Entity document)
		{
			return new Delo.XSD.Group
			{
				UID = TryGetUID(document.DUE_DOCGROUP, nameof(DOCGROUP_CL)), // DELO96.7
				LID = document.DUE_DOCGROUP,
				Name = document.DOCGROUP_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает для документа информацию об Уровне доступа.
		/// </summary>
		/// <param name="document">Документ.</param>
		private Delo.XSD.Access CreateAccess(DOC_RC_Entity document)
		{
			return new Delo.XSD.Access
			{
				UID = TryGetUID(document.SECURLEVEL, nameof(SECURITY_CL)), // DELO96.12
				LID = document.SECURLEVEL.ToString(),
				Name = document.SECURITY_CL_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает для вложения - файла с уровнем доступа, если таковой имеется 
		/// </summary>
		/// <param name="file">Вложение для которого нужно создать уровень доступа</param>
		/// <returns>
		/// Уровень доступа, в случае отсутствия уровня доступа возращает null
		/// </returns>
		private Delo.XSD.Access CreateAccess(REF_FILE_Entity file)
		{
			if (!file.SECURLEVEL.HasValue) return null;

			return new Delo.XSD.Access
			{
				UID = TryGetUID(file.SECURLEVEL, nameof(SECURITY_CL)), // DELO96.12
				LID = file.SECURLEVEL.ToString(),
				Name = file.SECURITY_CL_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает для документа его рубрики.
		/// </summary>
		/// <param name="document">Документ.</param>
		private List<Delo.XSD.Rubric> CreateRubric(DOC_RC_Entity document)
		{
			return document.REF_RUBRIC_List.Select(rr =>
			{
				return new Delo.XSD.Rubric
				{
					UID = TryGetUID(rr.DUE_RUBRIC, nameof(RUBRIC_CL)), // DELO96.21
					LID = rr.DUE_RUBRIC.ToString(),
					Name = rr.RUBRIC_Ref.Entity.CLASSIF_NAME,
				};
			}).ToList();
		}

		/// <summary>
		/// Метод создает для документа его вложения.
		/// </summary>
		/// <param name="document">Документ.</param>
		private List<Delo.XSD.DeloFile> CreateFile(DOC_RC_Entity document)
		{
			var files = new List<Delo.XSD.DeloFile>();
			// With a target user set, files that user cannot view are left out of the package.
			foreach (var rf in document.REF_FILE_List)
				// SOWSNIM-3477. Не добавляем файлы, для которых нет доступа
				if (AccessibleToWho == null || _currentDocHlpr.CanViewFile(rf.Ref))
					files.Add(CreateFile(rf));
			return files;
		}

		/// <summary>
		/// Метод создает для документа его визы.
		/// </summary>
		/// <param name="document">Документ.</param>
		private List<Delo.XSD.Visa> CreateVisa(DOC_RC_Entity document)
		{
			var visas = new List<Delo.XSD.Visa>();
			if (document.KIND_DOC != KIND_DOC.OUTCOMING_DOCUMENT)
				return visas;

			visas.AddRange(document.REF_VISA_List.Select(rv =>
				new Delo.XSD.Visa
				{
					Contact = CreateContact(rv.PERSON_Ref),
					SignDate = rv.VISA_DATE,
					VisaInfo = rv.NOTE,
				}));

			return visas;
		}

		/// <summary>
		/// Метод создает для документа его адресатов.
		/// </summary>
		/// <param name="document">Документ.</param>
		protected virtual List<Delo.XSD.Addressee> CreateAddressee(DOC_RC_Entity document)
		{
			var result = new List<Delo.XSD.Addressee>();

			// One send row may produce up to three addressees: an organization, a department and a
			// citizen, each added separately.
			document.REF_SEND_List.ForEach(rs =>
			{
				if (!string.IsNullOrEmpty(rs.DUE_ORGANIZ))//организация 
					result.Add(new Delo.XSD.Addressee { Contact = CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.SEND_PERSON) });
				if (!string.IsNullOrEmpty(rs.DUE_DEP))//департамент 
					result.Add(new Delo.XSD.Addressee { Contact = CreateContact(rs.DEP_Ref) });
				if (rs.ISN_CITIZEN != null)//физлицо 
					result.Add(new Delo.XSD.Addressee { PrivatePerson = CreatePrivatePerson(rs.CITIZEN_Ref.Entity) });
			});

			document.DOC_WHO_List.ForEach(who =>
			{
				// Internal recipients already present as a department in the send list are skipped
				// so they are not listed twice.
				if (!document.REF_SEND_List.Any(rs => rs.DUE_DEP == who.DUE_PERSON))
					result.Add(new Delo.XSD.Addressee { Contact = CreateContact(who.PERSON_Ref) });
			});

			return result;
		}

		/// <summary>
		/// Метод создает для документа его исполнителей.
		/// </summary>
		/// <param name="document">Документ.</param>
		private List<Delo.XSD.Writer> CreateWriter(DOC_RC_Entity document)
		{
			var writers = new List<Delo.XSD.Writer>();
			// Co-executors without an outgoing number are treated as writers.
			var writerSoisp = document.REF_SOISP_List.Where(rs => string.IsNullOrEmpty(rs.SOISP_NUM)).ToList();
			// Writers are produced only for outgoing documents; other kinds get an empty list.
			if (document.KIND_DOC != KIND_DOC.OUTCOMING_DOCUMENT || (document.DOC_EXE_List.Count == 0 && writerSoisp.Count == 0)) return writers;

			foreach (var docExe in document.DOC_EXE_List)
				writers.Add(new Delo.XSD.Writer { Contact = CreateContact(docExe.PERSON_Ref) });
			foreach (var refSoisp in writerSoisp)
				writers.Add(new Delo.XSD.Writer { Contact = CreateContact(refSoisp.ORGANIZ_Ref, refSoisp.CONTACT_Ref, refSoisp.SOISP_PERSON) });

			return writers;
		}
		/// <summary>
		/// Метод создает для документа его доп. реквизиты.
		/// </summary>
		/// <param name="document">Документ.</param>
		private List<Delo.XSD.AdditionalField> CreateAdditionalField(DOC_RC_Entity document)
		{
			var lstARF = new List<Delo.XSD.AdditionalField>();
			// First throws if the document has no additional-field row, so every exported main
			// document needs one.
			var arRcValueRow = document.AR_RC_VALUE_List.First();
			// With FilterAR on, only fields allowed for sending are kept; fields whose value is
			// null are always dropped.
			lstARF.AddRange(ClassifHelper.GetARDescriptList(document.DOCGROUP_Ref).Where(ARD => FilterAR ? ARD.SEND_ENABLED == 1 : true)
				.Select(ARDescript => new Delo.XSD.AdditionalField { Name = ARDescript.UI_NAME, Type = GetAdditionalFieldType(ARDescript.AR_TYPE), Value = arRcValueRow[ARDescript.API_NAME.ToUpper()] })
				.Where(af => af.Value != null));
			return lstARF;
		}
		private Delo.XSD.AdditionalFieldType GetAdditionalFieldType(string value)
		{
			// The type name is compared case-insensitively, and null is treated as empty, which
			// then throws as unknown.
			switch ((value ?? string.Empty).ToLower())
			{
				case "text":
					return Delo.XSD.AdditionalFieldType.String;
				case "date":
					return Delo.XSD.AdditionalFieldType.Date;
				case "decimal":
					return Delo.XSD.AdditionalFieldType.Decimal;
				case "flag":
					return Delo.XSD.AdditionalFieldType.Bool;
			}
			throw AppTrace.Err("Неизвестный тип реквизита: Type = {0}.", value);
		}

		/// <summary>
		/// Метод создает для документа его ссылки.
		/// </summary>
		/// <param name="document">Документ.</param>
		private List<Delo.XSD.Link> CreateLink(DOC_RC_Entity document)
		{
			var lstLnk = new List<Delo.XSD.Link>();
			foreach (var rl in document.REF_LINK_List)
			{
				var docLinked = rl.LINKED_Ref;
				// A linked document or project is added to the package as a non-main entry before
				// the link, so the link's DocumentID points at something present; a link whose
				// target cannot be loaded is skipped entirely.
				if (docLinked is DOC_RC_Ref)
				{
					var doc = EntityHelper.Load<DOC_RC_Entity>(rl.LINKED_DOC_Ref, _linkedLoadOptions);
					if (doc == null)
						continue;
					GetOrCreateDocument(doc, false);
				}
				else if (docLinked is PRJ_RC_Ref)
				{
					var prj = EntityHelper.Load<PRJ_RC_Entity>(rl.LINKED_PRJ_Ref, _linkedLoadOptions);
					if (prj == null)
						continue;
					CreateProject(prj, false);
				}
				lstLnk.Add(new Delo.XSD.Link
				{
					LID = rl.ISN_REF_LINK.ToString(),// DELO96.14
					DocumentID = rl.ISN_LINKED_DOC.ToString(),
					Description = rl.LINKED_NUM,
					LinkType = new Delo.XSD.LinkType
					{
						UID = TryGetUID(rl.ISN_CLLINK, nameof(LINK_CL)), // DELO96.11
						LID = rl.ISN_CLLINK.ToString(),
						Name = rl.CLLINK_Ref.Entity.CLASSIF_NAME,
					},
					URLString = rl.URL_STR,
				});
			}
			return lstLnk;
		}

		/// <summary>
		///  Метод создает для фоновой заглушки - ДПР - его сопроводительные письма.
		/// </summary>
		/// <param name="document">Документ ДПР.</param>
		private List<Delo.XSD.AccompDoc> CreateAccompDoc(DOC_RC_Entity document)
		{
			return new List<Delo.XSD.AccompDoc>(CreateCorrespondent(document)
				.Select(c => new Delo.XSD.AccompDoc { DocumentID = c.DocumentID }));
		}

		/// <summary>
		/// Метод создает для документа его сопроводительные письма.
		/// </summary>
		/// <param name="document">Документ.</param>
		private IEnumerable<Delo.XSD.Document> CreateCorrespondent(DOC_RC_Entity document)
		{
			// Only primary accompanying letters count: kind 2 with a date, number and contact, in
			// ORDERNUM order.
			var docs = document.REF_CORRESP_List
				.Where(corr => corr.CORRESP_KIND == 2 && corr.CORRESP_DATE.HasValue && !string.IsNullOrEmpty(corr.CORRESP_NUM) && corr.ISN_CONTACT > 0) // Первичные сопроводительные письма
				.OrderBy(c => c.ORDERNUM)
				.Select(corresp =>
				{
					return new Delo.XSD.Document
					{
						LID = corresp.ISN_REF_CORRESP.ToString(),
						DocumentID = corresp.ISN_REF_CORRESP.ToString(),
						Type = Delo.XSD.DocumentType.Incomong,
						MainDocument = false,
						Consists = corresp.CONSISTS,
						Annotation = corresp.ANNOTAT,
						Note = corresp.NOTE,
						RegistrationInfo = CreateRegistrationInfo(corresp.CORRESP_NUM, corresp.CORRESP_DATE),
						Author = Enumerable.Repeat(new Delo.XSD.DocumentAuthor
						{
							Contact = CreateContact(
								corresp.ORGANIZ_Ref,
								corresp.CONTACT_Ref,
								corresp.CORRESP_SIGN),
							RegistrationInfo = CreateRegistrationInfo(corresp.CORRESP_NUM, corresp.CORRESP_DATE)
						}, 1).ToList()
					};
				});

			// The query is lazy: Any, AddRange and the caller's Select each run it again, so each
			// enumeration builds new Document objects, and the ones in the package are not the
			// ones the caller reads IDs from. IDs still match because they come from
			// ISN_REF_CORRESP.
			if (docs.Any())
				_documentList.AddRange(docs);

			return docs;
		}

		/// <summary>
		/// Метод выгружает проект и вложения по нему.
		/// </summary>
		/// <param name="project">Проект типа PRJ_RC.</param>
		/// <param name="isMainDocument">Указывает, что данный проект должен быть помечен как основной. Метод НЕ проверяет детей данного проекта на наличие выполняемых документов.</param>
		private Delo.XSD.Document CreateProject(PRJ_RC_Entity project, bool isMainDocument)
		{
			var doc_id = project.ISN_PRJ.ToString();
			var resultDoc = _documentList.FirstOrDefault(doc => doc.LID == doc_id);
			// Same reuse rule as for documents, except that an existing entry is updated in place
			// and its MainDocument flag is overwritten with the new value.
			if (resultDoc?.MainDocument == true) return resultDoc;
			if (resultDoc != null && !isMainDocument) return resultDoc;
			if (resultDoc == null)
			{
				resultDoc = new Delo.XSD.Document
				{
					UID = TryGetUID(project.ISN_PRJ_BATCH, "PRJ_RC.PRJ_BATCH"), // Сквозной идентификатор головного проекта
					VersionUID = TryGetUID(project.ISN_PRJ, "PRJ_RC"), // Сквозной идентификатор проекта
					LID = doc_id,
					BatchLID = _exportVersion >= 3 ? project.ISN_PRJ_BATCH.ToString() : null, // Идентификатор головного проекта в ДЕЛО СЭВ
					DocumentID = doc_id,
					Type = Delo.XSD.DocumentType.Project,
					Status = (Delo.XSD.Status)project.PRJ_STAGE,
					Version = project.PRJ_VERSION
				};
				_documentList.Add(resultDoc);
			}
			// The flag is set before the access check so that even a project the user cannot read
			// keeps the right main marker.
			resultDoc.MainDocument = isMainDocument;

			// если доступ не разрешен, то из этой таблицы в файл будет выгружена вся информация кроме Id и Type
			if (AccessibleToWho != null && !new PRJ_RC_Security(project, AccessibleToWho).CanRead())
				return resultDoc;

			resultDoc.RegistrationInfo = CreateRegistrationInfo(project.FREE_NUM, project.PRJ_DATE);			// Рег. данные ПРК
			resultDoc.Author = CreateAuthor(project);

			// Group, like the other card fields, is written only for the main project.
			if (!isMainDocument) return resultDoc;

			resultDoc.Group = CreateGroup(project);

			resultDoc.Access = CreateAccess(project);
			resultDoc.Consists = project.CONSISTS;
			resultDoc.Annotation = project.ANNOTAT;
			resultDoc.Note = project.NOTE;
			resultDoc.Rubric = CreateRubric(project);
			resultDoc.File = CreateFile(project);
			resultDoc.Approval = CreateApproval(project);
			resultDoc.Addressee = CreateAddressee(project);
			resultDoc.Writer = CreateWriter(project);
			resultDoc.AdditionalField = CreateAdditionalField(project);
			resultDoc.Link = CreateLink(project);
			if (_exportVersion >= 2)
			{
				resultDoc.Control = CreateControl(project);
			}
			if (_exportVersion >= 7)
				resultDoc.EDocument = (Delo.XSD.EDocument)project.E_DOCUMENT.GetValueOrDefault();
			return resultDoc;
		}

		/// <summary>
		/// Метод создает для проекта информацию об Авторе.
		/// </summary>
		/// <param name="project">Документ.</param>
		protected List<Delo.XSD.DocumentAuthor> CreateAuthor(PRJ_RC_Entity project)
		{
			return new List<Delo.XSD.DocumentAuthor>
			{
				new Delo.XSD.DocumentAuthor
				{
					// A project's author is always the owner organization with its special
					// contact, regardless of who prepared it.
					Contact = CreateContact(null, _ownerOrganiz, _ownerOrganiz?.SpecContact),
					RegistrationInfo = CreateRegistrationInfo(project.FREE_NUM, project.PRJ_DATE),
				}
			};
		}

		/// <summary>
		/// Метод создает для проекта информацию о Группе документа.
		/// </summary>
		/// <param name="project">Документ.</param>
		protected Delo.XSD.Group CreateGroup(PRJ_RC_Entity project)
		{
			return new Delo.XSD.Group
			{
				UID = TryGetUID(project.DUE_DOCGROUP, nameof(DOCGROUP_CL)), // DELO96.7
				LID = project.DUE_DOCGROUP,
				Name = project.DOCGROUP_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает для проекта информацию об Уровне доступа.
		/// </summary>
		/// <param name="project">Документ.</param>
		private Delo.XSD.Access CreateAccess(PRJ_RC_Entity project)
		{
			return new Delo.XSD.Access
			{
				UID = TryGetUID(project.SECURLEVEL, nameof(SECURITY_CL)), // DELO96.12
				LID = project.SECURLEVEL.ToString(),
				Name = project.SECURITY_CL_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает для проекта его рубрики.
		/// </summary>
		/// <param name="project">Документ.</param>
		private List<Delo.XSD.Rubric> CreateRubric(PRJ_RC_Entity project)
		{
			return project.PRJ_REF_RUBRIC_List.Select(rr =>
			{
				return new Delo.XSD.Rubric
				{
					UID = TryGetUID(rr.DUE_RUBRIC, nameof(RUBRIC_CL)), // DELO96.21
					LID = rr.DUE_RUBRIC.ToString(),
					Name = rr.RUBRIC_Ref.Entity.CLASSIF_NAME,
				};
			}).ToList();
		}

		/// <summary>
		/// Метод создает для проекта его вложения.
		/// </summary>
		/// <param name="project">Документ.</param>
		private List<Delo.XSD.DeloFile> CreateFile(PRJ_RC_Entity project)
		{
			var files = new List<Delo.XSD.DeloFile>();
			//подготавливаем файлы проекта-не для подписей и ознакомлений - как категория стоит NULL
			foreach (var rf in project.REF_FILE_List.Where(rf => string.IsNullOrEmpty(rf.CATEGORY) && rf.SEND_ENABLED.GetValueOrDefault() == 1))
				files.Add(CreateFile(rf));
			return files;
		}

		/// <summary>
		/// Метод создает для проекта его визы.
		/// </summary>
		/// <param name="project">Документ.</param>
		public List<Delo.XSD.Approval> CreateApproval(PRJ_RC_Entity project)
		{
			return project.PRJ_VISA_SIGN_List.Select(vs =>
			{
				var prj_vs = new Delo.XSD.Approval
				{
					Kind = (Delo.XSD.ApprovalKind)vs.KIND,
					Contact = CreateContact(vs.PERSON_Ref),
					SignDate = vs.REP_DATE,
					MainInfo = vs.KIND == 2 && vs.REP_DATE != null ? vs.VISA_TYPE_Ref.Entity.CLASSIF_NAME : vs.KIND == 1 ? GetSignTypeName(vs.SIGN_TYPE) : null,
					AddInfo = vs.REP_TEXT,
					File = project.REF_FILE_List.Where(rf => rf.CATEGORY == vs.DUE_PERSON && rf.SEND_ENABLED.GetValueOrDefault() == 1).Select(rf => CreateFile(rf)).ToList()
				};
				//версия 2 и выше
				if (_exportVersion >= 2)
				{
					prj_vs.UID = TryGetUID(vs.ISN_PRJ_VISA_SIGN, nameof(PRJ_VISA_SIGN)); // DELO96.20
					prj_vs.LID = vs.ISN_PRJ_VISA_SIGN.ToString();
					prj_vs.ParentContact = CreateContact(vs.PERSON_PARENT_Ref);
				}
				//версия 3 и выше
				if (_exportVersion >= 3)
				{
					if (vs.TERM_DATE != null)
						prj_vs.TermDate = vs.TERM_DATE;
				}
				return prj_vs;
			}).ToList();
		}

		private string GetSignTypeName(int? type)
		{
			if (type == null)
				return null;
			// Values: 1 means "Утверждаю", 2 means "Не утверждаю"; any other value gives null.
			switch (type.Value)//1- «Утверждаю», 2- «Не утверждаю»
			{
				case 1:
					return "Утверждаю";
				case 2:
					return "Не утверждаю";
			}
			return null;
		}

		/// <summary>
		/// Метод создает для проекта его адресатов.
		/// </summary>
		/// <param name="project">Документ.</param>
		protected virtual List<Delo.XSD.Addressee> CreateAddressee(PRJ_RC_Entity project)
		{
			var result = new List<Delo.XSD.Addressee>();

			project.PRJ_REF_SEND_List.ForEach(rs =>
			{
				var addressee = new Delo.XSD.Addressee();
				// Addressee ID, consists and delivery type are written only from format version 8.
				if (_exportVersion >= 8)
				{
					addressee.AddresseeID = rs.ISN_PRJ_REF_SEND;
					addressee.Consists = rs.CONSISTS;
					addressee.Type = rs.ISN_DELIVERY == null ? null : new DELIVERY_CL_Ref(rs.ISN_DELIVERY.Value).Entity.CLASSIF_NAME;
				}
				// Unlike documents, one project send row makes exactly one addressee; a department
				// overrides an organization contact set just above.
				if (!string.IsNullOrEmpty(rs.DUE_ORGANIZ))//организация 
					addressee.Contact = CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.SEND_PERSON);
				if (!string.IsNullOrEmpty(rs.DUE_DEP))//департамент 
					addressee.Contact = CreateContact(rs.DEP_Ref);
				if (rs.ISN_CITIZEN != null)//деловое лицо
					addressee.PrivatePerson = CreatePrivatePerson(rs.CITIZEN_Ref.Entity);

				result.Add(addressee);
			});

			return result;
		}

		/// <summary>
		/// Метод создает для проекта его исполнителей.
		/// </summary>
		/// <param name="project">Документ.</param>
		public List<Delo.XSD.Writer> CreateWriter(PRJ_RC_Entity project)
		{
			return project.PRJ_EXEC_List.Select(pe => new Delo.XSD.Writer
			{
				Contact = CreateContact(pe.PERSON_Ref),
				AddInfo = pe.ADDINFO,
			}).ToList();
		}

		/// <summary>
		/// Метод создает для проекта его доп. реквизиты.
		/// </summary>
		/// <param name="project">Документ.</param>
		private List<Delo.XSD.AdditionalField> CreateAdditionalField(PRJ_RC_Entity project)
		{
			var lstARF = new List<Delo.XSD.AdditionalField>();
			var arRcValueRow = project.AR_PRJ_VALUE_List.First();
			lstARF.AddRange(ClassifHelper.GetARDescriptList(project.DOCGROUP_Ref).Where(ARD => FilterAR ? ARD.SEND_ENABLED == 1 : true)
				.Select(ARDescript => new Delo.XSD.AdditionalField { Name = ARDescript.UI_NAME, Type = GetAdditionalFieldType(ARDescript.AR_TYPE), Value = arRcValueRow[ARDescript.API_NAME.ToUpper()] })
				.Where(af => af.Value != null));
			return lstARF;
		}

		/// <summary>
		/// Метод создает для проекта его ссылки.
		/// </summary>
		/// <param name="project">Документ.</param>
		private List<Delo.XSD.Link> CreateLink(PRJ_RC_Entity project)
		{
			var lnk = new List<Delo.XSD.Link>();
			foreach (var rl in project.REF_LINK_List)
			{
				var docLinked = rl.LINKED_Ref;
				if (docLinked is DOC_RC_Ref)
				{
					var doc = EntityHelper.Load<DOC_RC_Entity>(rl.LINKED_DOC_Ref, _linkedLoadOptions);
					if (doc == null)
						continue;
					// Unlike the document overload, this path sets _currentDocHlpr itself because
					// a project export has no helper; it is reset afterwards like the other exports.
					_currentDocHlpr = new DOC_RC_Helper { DocRc = doc, User = AccessibleToWho };
					try { GetOrCreateDocument(doc, false); }
					finally { _currentDocHlpr = null; }
				}
				else if (docLinked is PRJ_RC_Ref)
				{
					var prj = EntityHelper.Load<PRJ_RC_Entity>(rl.LINKED_PRJ_Ref, _linkedLoadOptions);
					if (prj == null)
						continue;
					CreateProject(prj, false);
				}

				lnk.Add(new Delo.XSD.Link
				{
					LID = rl.ISN_REF_LINK.ToString(),// DELO96.14
					DocumentID = rl.ISN_LINKED_DOC.ToString(),
					Description = rl.LINKED_NUM,
					LinkType = new Delo.XSD.LinkType
					{
						UID = TryGetUID(rl.ISN_CLLINK, nameof(LINK_CL)), // DELO96.11
						LID = rl.ISN_CLLINK.ToString(),
						Name = rl.CLLINK_Ref.Entity.CLASSIF_NAME,
					},
					URLString = rl.URL_STR,
				});
			}
			return lnk;
		}

		/// <summary>
		/// Метод создает для резолюции документа его задачу.
		/// </summary>
		/// <param name="res">Резолюция документа.</param>
		/// <param name="doc">Объект, описывающий выгружаемый документ.</param>
		protected Delo.XSD.Task CreateTask(RESOLUTION_Entity res, Delo.XSD.Document doc)
		{
			// Tasks are deduplicated by LID (the resolution ISN). The new task is added to the
			// list before its parent is built so that recursion through CreateParent ends.
			var result = _taskList.FirstOrDefault(t => t.LID == res.ISN_RESOLUTION.ToString());
			if (result != null)
				return result;

			result = new Delo.XSD.Task { TaskID = res.ISN_RESOLUTION.ToString() };
			result.UID = TryGetUID(res.ISN_RESOLUTION, nameof(RESOLUTION)); // DELO96.28
			result.LID = res.ISN_RESOLUTION.ToString();
			_taskList.Add(result);
			result.Parent = CreateParent(res, doc);

			var accessible = true;
			if (AccessibleToWho != null) // если выгружаем для смежника
			{
				var resHlpr = _currentDocHlpr.CreateResolutionHelper(res);
				accessible = resHlpr.CanView();
			}

			// An inaccessible resolution keeps only its identifiers and parent link.
			if (!accessible) return result;

			result.Type = (Delo.XSD.TaskType)res.KIND_RESOLUTION;
			result.IsProject = res.IsResProject;
			// An author is written only for resolutions of kind 1.
			result.Author = res.KIND_RESOLUTION == 1 ? CreateAuthor(res) : null;
			result.Text = res.RESOLUTION_TEXT;
			result.File = res.REF_FILE_List
				//PROD-7451
				.Where(rf => rf.IsResHardCopy).Select(rf => CreateFile(rf)).ToList();
			//версия 2 и выше
			if (_exportVersion >= 2)
			{
				//задачи выгружаются из REF_FILE запись которые указанна выгружаемым документом
				result.File.AddRange(res.REF_FILE_List
					.Where(rf => string.IsNullOrEmpty(rf.CATEGORY) && rf.SEND_ENABLED.GetValueOrDefault() == 1).Select(rf => CreateFile(rf)).ToList());
			}
			result.Executor = CreateExecutor(res);
			result.Control = CreateControl(res);
			result.Category = CreateCategory(res);
			result.Privacy = res.CONFIDENTIONAL == 1;
			if (res.IsItem)
				result.Number = res.ITEM_NUMBER;
			result.Note = res.NOTE;
			//версия 6 и выше
			if (_exportVersion >= 6 && res.IsResProject)
			{
				result.ProjectPriority = CreateProjectPriority(res);
				result.ProjectStatus = CreateProjectStatus(res);
			}
			return result;
		}

		/// <summary>
		/// Метод создает для резолюции документа ее автора. Обрабатывает только резолюции, имеющие заполненный автор (DUE_PERSON) и дату (RESOLUTION_DATE) в REF_RESOLUTION.
		/// </summary>
		/// <param name="resolution">Резолюция документа.</param>
		protected Delo.XSD.ResolutionAuthor CreateAuthor(RESOLUTION_Entity resolution)
		{
			return new Delo.XSD.ResolutionAuthor
			{
				Contact = CreateContact(resolution.AUTHOR_Ref),
				SignDate = resolution.RESOLUTION_DATE,
			};
		}

		/// <summary>
		/// Метод создает для резолюции документа ее исполнителей. 
		/// </summary>
		/// <param name="resolution">Резолюция документа.</param>
		protected List<Delo.XSD.Executor> CreateExecutor(RESOLUTION_Entity resolution)
		{
			var result = new List<Delo.XSD.Executor>();
			resolution.REPLY_List.ForEach(reply =>
			{
				var executor = new Delo.XSD.Executor
				{
					UID = TryGetUID(reply.ISN_REPLY, nameof(REPLY)), // DELO96.36
					LID = reply.ISN_REPLY.ToString(),
					Contact = CreateContact(reply.PERSON_Ref),
					Responsible = reply.MAIN_FLAG == 1,
					Status = reply.ISN_STATUS_REPLY == null ? null : new Delo.XSD.ExecutionStatus
					{
						UID = TryGetUID(reply.ISN_STATUS_REPLY, nameof(STATUS_REPLY_CL)), // DELO96.38
						LID = reply.ISN_STATUS_REPLY.ToString(),
						Text = reply.STATUS_REPLY_Ref.Entity.CLASSIF_NAME,
					}, // результат по резолюции
					Text = reply.REPLY_TEXT, // резолюция 
					Date = reply.REPLY_DATE, // дата отчета 
					File = resolution.REF_FILE_List
						.Where(rf => rf.CATEGORY == reply.ISN_REPLY.ToString() && rf.SEND_ENABLED.GetValueOrDefault() == 1).Select(rf => CreateFile(rf)).ToList() // Список вложений
				};
				result.Add(executor);
			});
			return result;
		}

		/// <summary>
		/// Метод создает для резолюции документа ее контроль. 
		/// </summary>
		/// <param name="resolution">Резолюция документа.</param>
		protected Delo.XSD.Control CreateControl(RESOLUTION_Entity resolution)
		{
			return new Delo.XSD.Control
			{
				Contact = string.IsNullOrEmpty(resolution.DUE_CONTROLLER) ? null : CreateContact(resolution.CONTROLLER_Ref), // контролёр
				Deadline = resolution.PLAN_DATE, // контрольный срок
				State = (Delo.XSD.ControlState)resolution.CONTROL_STATE.GetValueOrDefault(), // состояние
				Summary = resolution.SUMMARY, // краткое содержание
				FactDate = resolution.FACT_DATE,
				InterimDate = _exportVersion >= 3 ? resolution.INTERIM_DATE : null,
				Resume = resolution.RESUME,
			};
		}

		/// <summary>
		/// Метод создает для проекта его контроль. 
		/// </summary>
		/// <param name="project">Проект документа.</param>
		protected Delo.XSD.DocumentControl CreateControl(PRJ_RC_Entity project)
		{
			return new Delo.XSD.DocumentControl
			{
				State = Delo.XSD.ControlState.NotControl,//состояние
				Deadline = project.PLAN_DATE// контрольный срок
			};
		}

		/// <summary>
		/// Метод создает для резолюции документа ее категорию. 
		/// </summary>
		/// <param name="resolution">Резолюция документа.</param>
		protected Delo.XSD.Category CreateCategory(RESOLUTION_Entity resolution)
		{
			return resolution.ISN_CATEGORY == null ? null : new Delo.XSD.Category
			{
				UID = TryGetUID(resolution.ISN_CATEGORY, nameof(RESOLUTION_CATEGORY_CL)), // DELO96.30
				LID = resolution.ISN_CATEGORY.ToString(),
				Text = resolution.CATEGORY_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает для задачи её родителя.
		/// </summary>
		/// <param name="resolution">Родительский элемент.</param>
		/// <param name="doc">Документ в котором находится элемент.</param>
		protected Delo.XSD.Parent CreateParent(RESOLUTION_Entity resolution, Delo.XSD.Document doc)
		{
			var parent = new Delo.XSD.Parent { DocumentID = doc.DocumentID };
			if (resolution.ISN_PARENT_RESOLUTION != null)
			{
				// The parent resolution is exported first, recursively, so a task's parent always
				// exists in the package.
				var parentTask = CreateTask(_currentDocHlpr.ResolutionTreeHelper.GetResolution(resolution.PARENT_RESOLUTION_Ref), doc);
				parent.TaskID = parentTask.TaskID;
			}
			return parent;
		}

		/// <summary>
		/// Метод создает объект «Приоритет плана и порядка по вопросу».
		/// </summary>
		/// <param name="resolution">Резолюция документа.</param>
		protected Delo.XSD.ProjectPriority CreateProjectPriority(RESOLUTION_Entity resolution)
		{
			return resolution.ISN_RESPRJ_PRIORITY == null ? null : new Delo.XSD.ProjectPriority
			{
				UID = TryGetUID(resolution.ISN_RESPRJ_PRIORITY, nameof(RESPRJ_PRIORITY_CL)), // DELO96.31
				LID = resolution.ISN_RESPRJ_PRIORITY.ToString(),
				Name = resolution.RESPRJ_PRIORITY_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает объект «Статус плана и порядка по вопросу».
		/// </summary>
		/// <param name="resolution">Резолюция документа.</param>
		protected Delo.XSD.ProjectStatus CreateProjectStatus(RESOLUTION_Entity resolution)
		{
			return resolution.RESPRJ_STATUS == null ? null : new Delo.XSD.ProjectStatus
			{
				UID = TryGetUID(resolution.RESPRJ_STATUS, nameof(RESPRJ_STATUS_CL)), // DELO96.32
				LID = resolution.RESPRJ_STATUS.ToString(),
				Name = resolution.RESPRJ_STATUS_Ref.Entity.CLASSIF_NAME,
			};
		}

		/// <summary>
		/// Метод создает сущность классификатора для выгружаемых документов.
		/// </summary>
		/// <param name="refa">Реф сущности.</param>
		public T Classif<T>(EntityBaseRef refa) where T : Delo.XSD.DeloEntity, new()
		{
			if (refa == null) return null;
			var classif = EntityHelper.Load<ClassifEntity>(refa);
			var result = new T { LID = classif.ISN_LCLASSIF.ToString() };
			result.UID = TryGetUID(classif.ISN_LCLASSIF, EntitiesFactory.GetEntityName(classif)); // DELO96.1-42
			// The classifier name goes into "Name" if the type has one, otherwise into "Text",
			// otherwise it is not set.
			var nameProperty = result.GetType().GetProperty("Name") ?? result.GetType().GetProperty("Text");
			if (nameProperty != null)
				nameProperty.SetValue(result, classif.CLASSIF_NAME);
			return result;
		}

		/// <summary>
		/// Создаёт контактную информацию, соответствующую переданным параметрам.
		/// </summary>
		/// <param name="department">Департамент.</param>
		/// <param name="organization">Организация.</param>
		/// <param name="deloOwnerName">Наименование владельца классификатора экспорта.</param>
		/// <param name="contact">Контакт.</param>
		public static Delo.XSD.Contact CreateContact(
			DEPARTMENT_Entity department,
			ORGANIZ_CL_Entity organization,
			string deloOwnerName,
			CONTACT_Entity contact)
		{
			var result = new Delo.XSD.Contact
			{
				Organization = organization == null
					? new Delo.XSD.Organization { ShortName = deloOwnerName }
					: new Delo.XSD.Organization
					{
						UID = TryGetUID(organization.DUE, "ORGANIZ_CL"),
						LID = organization.DUE,
						ShortName = organization.CLASSIF_NAME,
						FullName = organization.FULLNAME,
						INN = organization.INN,
						OKPO = organization.OKPO,
					},
				Address = organization == null ? null :
					new List<Delo.XSD.Address>(CreateAddress(organization.ZIPCODE, organization.DUE_REGION, organization.CITY, organization.ADDRESS))
			};

			if (department != null)
			{
				var person = department;
				// A department row with IS_NODE 1 is a person; the department written is then its
				// parent, and the person becomes the official person.
				if (person.IS_NODE == 1)
					department = ((DEPARTMENT_Ref)person.ParentRef).Entity;

				result.Department = new Delo.XSD.Department
				{
					UID = TryGetUID(department.DUE, "DEPARTMENT"),
					LID = department.DUE,
					Name = department.CLASSIF_NAME,
					Index = department.DEPARTMENT_INDEX
				};

				result.OfficialPerson =
					person.IS_NODE == 1
						? new Delo.XSD.OfficialPerson
						{
							UID = TryGetUID(person.DUE, "DEPARTMENT"),
							LID = person.DUE,
							FIO = person.SURNAME,
							Post = person.DUTY,
							Index = person.DEPARTMENT_INDEX
						}
						: null;

				// E-mail comes from the person when there is one, otherwise from the department.
				result.Econtact = new List<Delo.XSD.Econtact>(CreateEcontact("e", person.IS_NODE == 1 ? person.E_MAIL : department.E_MAIL));

			}

			if (contact != null)
			{
				// A contact replaces any e-mail set from the department. An empty e-mail or phone
				// leaves a null entry in the list, since FirstOrDefault of an empty sequence is
				// null.
				result.Econtact = new List<Delo.XSD.Econtact>
				{
					CreateEcontact("e", contact.E_MAIL).FirstOrDefault(),
					CreateEcontact("t", contact.PHONE).FirstOrDefault()
				};
				// Contacts with ORDERNUM 0 are treated as the organization's own contact and carry
				// no department or person.
				if (contact.ORDERNUM > 0)
				{
					var objIdentifier = TryGetUID(contact.ISN_CONTACT, nameof(CONTACT));// DELO96.43
					var deloNumIdentifier = contact.ISN_CONTACT.ToString();

					if (!string.IsNullOrEmpty(contact.DEPARTMENT))
					{
						result.Department = new Delo.XSD.Department { Name = contact.DEPARTMENT };
						// With only a department name and no person or post, the contact's
						// identifiers go to the department; otherwise they go to the official
						// person.
						if (string.IsNullOrEmpty(contact.SURNAME) && string.IsNullOrEmpty(contact.DUTY))
						{
							result.Department.UID = objIdentifier;
							result.Department.LID = deloNumIdentifier;
						}
					}
					if (!string.IsNullOrEmpty(contact.SURNAME) || !string.IsNullOrEmpty(contact.DUTY))
						result.OfficialPerson = new Delo.XSD.OfficialPerson
						{
							UID = objIdentifier,
							LID = deloNumIdentifier,
							FIO = contact.SURNAME,
							Post = contact.DUTY
						};
				}
			}

			return result;
		}

		public Delo.XSD.Contact CreateContact(DEPARTMENT_Entity department, ORGANIZ_CL_Entity organization, CONTACT_Entity contact)
		{
			return
				CreateContact(
				department,
				organization,
				_deloOwner.NAME,
				contact);
		}

		public static Delo.XSD.Contact CreateContact(ORGANIZ_CL_Ref organizationRef, CONTACT_Ref contactRef, string officialFio = null)
		{
			var organization = organizationRef.Entity;
			var contact =
				contactRef != null
					? organization.CONTACT_List.SingleOrDefault(c => contactRef.SameAs(c)) ?? organization.SpecContact
					: organization.SpecContact;

			var result = CreateContact(null, organization, "", contact);

			// A free-text signer name is used only with the organization's own contact, which
			// carries no person.
			if (contact.ORDERNUM == 0 && !string.IsNullOrEmpty(officialFio))
				result.OfficialPerson = new Delo.XSD.OfficialPerson { FIO = officialFio };

			return result;
		}

		public Delo.XSD.Contact CreateContact(DEPARTMENT_Ref departmentRef)
		{
			if (departmentRef == null) return null;
			var dep = departmentRef.Entity;

			Delo.XSD.Contact sevContact;
			if (dep.ISN_CONTACT != null)
				sevContact = CreateContact(dep.ORGANIZ_Ref, dep.CONTACT_Ref, null);
			else
			{
				// With CheckLinkedOrganiz the organization linked to the department is looked up
				// and may be null; otherwise the owner organization is used.
				var organization = CheckLinkedOrganiz ? ClassifHelper.GetOrganizationLinkFromDepartment(departmentRef.DUE)?.Entity : _ownerOrganiz;
				sevContact = CreateContact(dep, organization, null);
			}
			return sevContact;
		}

		public Delo.XSD.PrivatePerson CreatePrivatePerson(CITIZEN_Entity citizen)
		{
			return new Delo.XSD.PrivatePerson
			{
				UID = TryGetUID(citizen.ISN_CITIZEN, nameof(CITIZEN)), // DELO96.34
				LID = citizen.ISN_CITIZEN.ToString(),
				FIO = citizen.CLASSIF_NAME,
				Sex = GetCitizenSex(citizen.SEX),
				INN = citizen.INN,
				Passport = CreatePassport(citizen.SERIES, citizen.N_PASPORT, citizen.GIVEN),
				Address = new List<Delo.XSD.Address>(CreateAddress(citizen.ZIPCODE, citizen.DUE_REGION, citizen.CITIZEN_CITY, citizen.CITIZEN_ADDR)),
				Econtact = new List<Delo.XSD.Econtact>
				{
					CreateEcontact("e", citizen.E_MAIL).FirstOrDefault(),
					CreateEcontact("t", citizen.PHONE).FirstOrDefault()
				},
				SNILS = citizen.SNILS
			};
		}

		private Delo.XSD.Passport CreatePassport(string series, string number, string givenBy)
		{
			if (string.IsNullOrEmpty(series) || string.IsNullOrEmpty(number)) return null;

			return new Delo.XSD.Passport { Series = series, Number = number, GivenBy = givenBy };
		}

		private Delo.XSD.Sex? GetCitizenSex(int? sex)
		{
			if (sex == 0)
				return Delo.XSD.Sex.Man;
			if (sex == 1)
				return Delo.XSD.Sex.Woman;
			return null;
		}

		private static IEnumerable<Delo.XSD.Address> CreateAddress(string zipcode, string dueRegion, string city, string addr)
		{
			// An address is produced only if at least one part is non-empty; otherwise the
			// sequence is empty.
			if (!string.IsNullOrEmpty(zipcode + dueRegion + city + addr))
				yield return new Delo.XSD.Address
				{
					ZipCode = zipcode,
					Region = string.IsNullOrEmpty(dueRegion)
							? null : new Delo.XSD.Region
							{
								UID = TryGetUID(dueRegion, nameof(REGION_CL)), // DIRECT-2379
								LID = dueRegion,
								Name = new REGION_CL_Ref(dueRegion).Entity.CLASSIF_NAME
							},
					Settlement = city,
					Text = addr
				};
		}

		private static IEnumerable<Delo.XSD.Econtact> CreateEcontact(string type, string address)
		{
			if (!string.IsNullOrEmpty(address))
				yield return new Delo.XSD.Econtact
				{
					Type = type,
					Address = address
				};
		}

		/// <summary>
		/// Метод создает информацию о вложении - файле.
		/// </summary>
		/// <param name="file">Информация о файле для документа.</param>
		/// <returns>Информация о файле DeloFile.</returns>
		public Delo.XSD.DeloFile CreateFile(REF_FILE_Entity file)
		{
			return new Delo.XSD.DeloFile
			{
				UID = TryGetUID(file.ISN_REF_FILE, nameof(REF_FILE)), // DELO96.37
				eTag = _exportVersion >= 5 ? TryGetUID(file.ISN_REF_FILE, FileETagObjectName) : null,
				LID = file.ISN_REF_FILE.ToString(),
				Description = file.DESCRIPTION,
				Extension = Path.GetExtension(file.NAME),
				Size = file.FILESIZE,
				EDS = file.REF_FILE_EDS_List.Select(CreateEDS).ToList(),
				ModificationTime = _exportVersion < 4 ? null : file.UPD_DATE,
				Access = CreateAccess(file),
				Restriction = CreateRestriction(file)
			};
		}

		private Delo.XSD.Restriction CreateRestriction(REF_FILE_Entity file)
		{
			if (!file.ACCESS_MODE.HasValue) return null;

			return new Delo.XSD.Restriction
			{
				Data = file.ACCESS_MODE.Value,
				Value = GetRestrictionName(file.ACCESS_MODE.Value)
			};
		}

		private string GetRestrictionName(int accessMode)
		{
			switch (accessMode)
			{
				case 1:
					return "Картотечный/Простой";
				case 2:
					return "Фигуранты и список ДЛ";
				case 3:
					return "Список ДЛ";
				case 4:
					return "Строгий - Фигуранты и список ДЛ";
				case 5:
					return "Строгий - Список ДЛ";
				default:
					// Access mode values run 1 to 5; any other stored value makes the file export
					// throw.
					throw new ArgumentException("Неизвестное значение REF_FILE.ACCESS_MODE");
			}
		}

		private Delo.XSD.EDS CreateEDS(REF_FILE_EDS_Entity rfEDS)
		{
			return new Delo.XSD.EDS
			{
				LID = rfEDS.ISN_REF_FILE_EDS.ToString(),
				Date = rfEDS.SIGNING_DATE,
				KindID = (Delo.XSD.EDSKind?)rfEDS.ISN_SIGN_KIND, // DELO96.35
				Certificate = rfEDS.CERTIFICATE_OWNER,
				Type = rfEDS.SIGN_TEXT,
				EDSContact = CreateEDSContact(rfEDS)
			};
		}

		private Delo.XSD.EDSContact CreateEDSContact(REF_FILE_EDS_Entity rfEDS)
		{
			// A signature without a signer is written without a contact.
			if (string.IsNullOrWhiteSpace(rfEDS.DUE_PERSON))
				return null;

			return new Delo.XSD.EDSContact { Contact = CreateContact(new DEPARTMENT_Ref(rfEDS.DUE_PERSON)) };
		}

		private void CreateResource(Action<string, long, bool> dataWriter, Delo.XSD.DeloFile f, Delo.XSD.Contact contact)
		{
			//resourceID
			var resourceName = CreateFilename(f, CreatePrefix(contact));
			// ResourceID is the current count of the resource list, so it equals the index the new
			// entry gets. Example: with only the package entry (UID 0) present, the first file
			// gets 1, its two signatures get 2 and 3. This holds only while entries are never
			// removed and no other code adds UIDs out of sequence.
			f.ResourceID = _resourceList.Count;
			var fileResource = new Delo.XSD.ResourceInfo
			{
				UID = f.ResourceID.Value,
				UniqueName = $"{resourceName}[{f.ResourceID.Value}]{f.Extension}"
			};
			_resourceList.Add(fileResource);
			// The file's LID is the ISN_REF_FILE written by CreateFile, so it parses back to the
			// key the writer needs; a non-numeric LID would throw here.
			dataWriter(fileResource.UniqueName, long.Parse(f.LID), true);

			//EDSresourceID
			var count = 0;
			foreach (var eds in f.EDS)
			{
				++count;
				eds.ResourceID = _resourceList.Count;
				var edsResource = new Delo.XSD.ResourceInfo
				{
					UID = eds.ResourceID.Value,
					UniqueName = $@"{fileResource.UniqueName}{(count == 1 ? "" : "." + count)}.sig",
				};
				_resourceList.Add(edsResource);
				dataWriter(edsResource.UniqueName, long.Parse(eds.LID), false);
			}
		}
		private string CreatePrefix(Delo.XSD.Contact contact)
		{
			if (contact == null) return string.Empty;
			// Prefix priority: official person's FIO, then "department - organization", then the
			// organization's short name. An empty prefix leaves the description alone.
			if (contact.OfficialPerson != null) return contact.OfficialPerson.FIO;
			if (contact.Department != null) return contact.Department.Name + " - " + contact.Organization.ShortName;
			return contact.Organization.ShortName;
		}
		private string CreateFilename(Delo.XSD.DeloFile deloFile, string prefix)
		{
			var builder = new StringBuilder();
			var onlyName = string.Empty;
			var resultName = prefix + deloFile.Description;
			for (int i = 0; i < resultName.Length; i++)
			{
				var chr = resultName[i];
				// Every character that is not a letter, digit or dot becomes '_', so the prefix
				// and description cannot add path separators or other symbols to the resource
				// name.
				builder.Append((char.IsLetterOrDigit(chr) || chr.Equals('.')) ? chr : '_');
			}
			onlyName = builder.ToString();
			// If the description already ends with the file's extension it is dropped here,
			// because the resource name appends the extension after the "[id]" part.
			if (Path.GetExtension(onlyName) == deloFile.Extension)
				onlyName = Path.GetFileNameWithoutExtension(onlyName);
			// The base name is cut to 100 characters; the "[id]" suffix added later keeps
			// truncated names distinct.
			if (onlyName.Length > 100)
				onlyName = onlyName.Remove(100);
			return onlyName;
		}

		protected static string TryGetUID(string objectID, string objectName)
		{
			string result = null;
			// A missing association yields a null UID rather than an error.
			var assoc = new SEV_ASSOCIATION_Ref(objectID, objectName).Entity;
			if (assoc != null) result = assoc.GLOBAL_ID;
			return result;
		}

		protected static string TryGetUID(long? objectID, string objectName)
		{
			string result = null;
			// Numeric keys are looked up as "ISN#" followed by the number; a null key gives a null
			// UID without a lookup.
			if (objectID != null)
				result = TryGetUID("ISN#" + objectID, objectName);
			return result;
		}

		public Delo.XSD.Sender CreateSender()
		{
			return new Delo.XSD.Sender
			{
				EDMS = new Delo.XSD.EDMS
				{
					UID = DeloOwner.SYS_ID,
					Name = DeloOwner.SYS_NAME,
					Version = DeloOwner.SYS_VERSION,
				},
				Contact = OwnerOrganiz != null
				? CreateContact(null, OwnerOrganiz, OwnerOrganiz.SpecContact)
				: new Delo.XSD.Contact
				{
					Organization = new Delo.XSD.Organization
					{
						ShortName = DeloOwner.NAME
					},
				}
			};
		}
	}
}
