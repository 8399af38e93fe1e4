/*
 * Builds the DocumentInfo passport for exporting one document and prunes it to what a claim asks
 * for. The constructor creates the passport and its ExportBuilder. It also keeps Header,
 * DocumentList and TaskList as references to the passport's own collections, so every later edit
 * changes the passport directly. BuildHeader fills the message header and the recipients.
 * OverrideEncryptedFiles relabels confidential files. RemoveExtraInfo strips content that the
 * claim's configuration or lists exclude. CreateExpansion lets registered extensions add to the
 * passport. BuildHeader must run before RemoveExtraInfo in EDMS addressee mode, because that mode
 * copies the header recipients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Extensions;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Extensions;

#pragma warning disable 1591

namespace Briraria.Delo.Sev.Service
{
	/// <summary>
	/// Описывает паспорт пакета, содержащего данные для экспорта документа.
	/// </summary>
	internal class DocInfoBuilder : PassportBuilder<DocumentInfo>
	{
		internal DocInfoBuilder(ORGANIZ_CL_Ref senderRef)
		{
			Passport = new DocumentInfo();
			ExportBuilder = new ExportBuilder(Passport, "DocInfo.xml", 8)
			{
				OwnerOrganiz = senderRef.Entity,
				CheckLinkedOrganiz = true,
				AccessibleToWho = null,
				FilterAR = true
			};

			// The parameter key is the ExportBuilder's string form joined with the XML path of the
			// author registration date, and it maps that path to "DocumentDate".
			WorkContext.Current.SetParam(ExportBuilder + ":DocumentList/Document/Author/RegistrationInfo/Date", "DocumentDate");

			Header = Passport.Header;
			DocumentList = Passport.DocumentList.Document;
			TaskList = Passport.TaskList.Task;
		}


		/// <summary>
		/// Осуществляет заполнение главной секции для колоды.
		/// </summary>
		/// <param name="messageID">Идентификатор пакета.</param>
		/// <param name="docRc">Документ РК, информацию по которому необходимо выгрузить.</param>
		/// <param name="claim">Требование на экспорт документа.</param>
		internal void BuildHeader(string messageID, DOC_RC_Entity docRc, Claim claim)
		{
			Passport.Header.MessageID = messageID;
			Passport.Header.Version = "1.0";
			Passport.Header.Time = DateTime.Now;
			Passport.Header.MessageType = DocumentMessageType.Send;
			// "N" format gives 32 hex digits without hyphens.
			Passport.Header.ReturnID = Guid.NewGuid().ToString("N");
			Passport.Header.ResourceID = 0;

			Passport.Header.Sender = CreateSender();

			// Получить получателей из карточек резолюций.
			var recipients =
				from docRS in docRc.REF_SEND_List
				join claimRS in claim.RefSendList on docRS.ISN_REF_SEND equals claimRS.ISN_REF_SEND
				select docRS;

			// Задать получателей.
			Passport.Header.Recipient = CreateRecipient(recipients);

			// The join keeps only send cards whose ISN appears in the claim. If none match, the
			// error lists the expected ones, e.g. "ISN#12,ISN#15".
			if (!Passport.Header.Recipient.Contact.Any())
			{
				throw AppTrace.Err("Не найден ни один адресат. ISN ожидавшихся адресатов: {0}",
								   string.Join(",", claim.RefSendList.Select(rs => "ISN#" + rs.ISN_REF_SEND).ToArray()));
			}

			// Проверить, что хотя бы у одного адресата у организации есть уникальный идентификатор в системе СЭВ.
			if (String.IsNullOrEmpty(Passport.Header.Recipient.Contact[0].Organization.UID))
			{
				// Only the first contact's organization UID is checked here.
				throw AppTrace.Err("Организация-адресат не имеет уникального идентификатора в системе СЭВ.");
			}
		}

		/// <summary>
		/// Builds one contact per send card through ExportBuilder.CreateContact, and ToList runs
		/// the query once.
		/// </summary>
		private Recipient CreateRecipient(IEnumerable<REF_SEND_Entity> recipients)
		{
			return new Recipient
			{
				Contact = recipients.Select(rs => 
					ExportBuilder.CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.SEND_PERSON)).ToList()
			};
		}

		/// <summary>
		/// Выполняет ассоциирование файлов конфиденциального вида с особыми файлами для шифрования.
		/// </summary>
		/// <param name="claim">Требование на экспорт.</param>
		internal void OverrideEncryptedFiles(Claim claim)
		{
			// This is the same condition under which DocumentExportFileActionFabric picks its
			// secure action, so the relabelled files match the files that action writes.
			if (!claim.CheckIOD || claim.IsIOD) return;

			// Получить файлы документов, согласований, поручений и исполнителей.
			var docFiles = DocumentList.SelectMany(d => d.File);
			// Files are gathered from four places: documents, document approvals, tasks and task
			// executors.
			var apprFiles = DocumentList.SelectMany(d => d.Approval).SelectMany(ap => ap.File);
			var taskFiles = TaskList.SelectMany(t => t.File);
			var execFiles = TaskList.SelectMany(t => t.Executor).SelectMany(e => e.File);

			// Собрать все файлы, которые нужно экспортировать.
			var allFiles = docFiles
				.Concat(apprFiles)
				.Concat(taskFiles)
				.Concat(execFiles);

			var securityQuery = new Query<SECURITY_CL_Entity>();
			securityQuery.SetCriterion(s => s.CLASSIF_NAME, "Общий");
			// The "Общий" grip reference must exist, because the relabelled files are given that
			// access below.
			var publicRef = EntityHelper.SearchRef<SECURITY_CL_Ref>(securityQuery.SA).FirstOrDefault();

			if (publicRef == null)
				throw AppTrace.Err("В системе не найден гриф доступа: \"Общий\"");
			
			var globalID = AssociationHelper.Load(publicRef);

			foreach (var file in allFiles)
			{
				// A file is relabelled only if its LID, parsed as Int64, matches a claim file that
				// is confidential and has a non-blank Path. Those are the conditions under which
				// the secure export copies from that Path.
				var claimFile = claim.RefFileList.FirstOrDefault(cf =>
					cf.ISN_REF_FILE == Int64.Parse(file.LID) && cf.Confidential && !string.IsNullOrWhiteSpace(cf.Path));

				if (claimFile != null)
				{
					// For example, the description "report.pdf" becomes "report.pdf.dcl", and each
					// relabelled file gets a fresh eTag.
					file.Description += ".dcl";
					file.eTag = Guid.NewGuid().ToString();
					file.Extension = ".dcl";
					file.Access = new Access { Name = "Общий", UID = globalID?.GLOBAL_ID };
					file.Restriction = new Restriction { Data = 1, Value = "Картотечный" };
				}
			}
		}

		/// <summary>
		/// Удаляет неиспользуемую в требовании информацию.
		/// </summary>
		/// <param name="claim">Требование на экспорт.</param>
		internal void RemoveExtraInfo(Claim claim)
		{
			// Single throws unless exactly one document is marked as main.
			var mainDocument = DocumentList.Single(d => d.MainDocument);

			if (!claim.Config.Document.Access.Include) mainDocument.Access = null;
			if (!claim.Config.Document.AdditionalField.Include) mainDocument.AdditionalField.Clear();

			// None clears the addressees. EDMS replaces them with the header recipients, so the
			// header must already be built. Any other value leaves them unchanged.
			if (claim.Config.Document.Addressee.Include == AddresseeInclude.None)
				mainDocument.Addressee.Clear();
			else if (claim.Config.Document.Addressee.Include == AddresseeInclude.EDMS)
				mainDocument.Addressee = Header.Recipient.Contact.Select(c => new Addressee { Contact = c }).ToList();

			if (!claim.Config.Document.Rubric.Include)
				mainDocument.Rubric.Clear();

			if (!claim.Config.Document.Visa.Include)
				mainDocument.Visa.Clear();

			// Keeps only document files whose LID equals a claim file ISN as text, and clears the
			// modification time of every remaining file.
			foreach (var docFiles in DocumentList.Select(d => d.File))
			{
				docFiles.RemoveAll(file =>
					claim.RefFileList.FirstOrDefault(rf => rf.ISN_REF_FILE.ToString() == file.LID) == null);
				docFiles.ForEach(f => f.ModificationTime = null);
			}

			// Keeps only tasks whose LID matches a claim resolution ISN.
			TaskList.RemoveAll(task =>
				claim.ResolutionList.FirstOrDefault(res => res.ISN_RESOLUTION.ToString() == task.LID) == null);

			// The absent links are copied with ToList first, because removing items from
			// mainDocument.Link while enumerating it would throw. Each removed link also removes
			// the linked document from DocumentList.
			var absentLinks = mainDocument.Link
				.Where(link => claim.RefLinkList.FirstOrDefault(rl => rl.ISN_REF_LINK.ToString() == link.LID) == null)
				.ToList();
			foreach (var link in absentLinks)
			{
				mainDocument.Link.Remove(link);
				DocumentList.RemoveAll(doc => doc.DocumentID == link.DocumentID);
			}

			var taskOptions = new SendTaskOptions
			{
				Category = claim.Config.Task.Category,
				Controller = claim.Config.Task.Controller,
				Note = claim.Config.Task.Note
			};

			// Task files are filtered, task options are applied, and interim control dates and
			// project fields are dropped.
			TaskList.ForEach(task =>
			{
				ClearTaskFiles(task, claim);
				ClearTaskByOption(task, taskOptions);
				if (task.Control != null) task.Control.InterimDate = null;
				task.ProjectPriority = null;
				task.ProjectStatus = null;
			});

			RemoveAddress(
				claim.Config.Contact.Address.Include,
				claim.Config.Contact.Address.Region.Include);

			RemoveAbsentTaskParent();
		}

		/// <summary>
		/// A first file whose description is TaskID + ".txt" (e.g. "42.txt" for task "42") survives
		/// the claim filter. It is re-inserted at position 0 if the filter removed it.
		/// </summary>
		private void ClearTaskFiles(Task task, Claim claim)
		{
			if (task.File.Count == 0) return;

			var edsTask = task.File.First();
			var addEdsTask = edsTask.Description == task.TaskID + ".txt";

			task.File.RemoveAll(file =>
				claim.RefFileList.FirstOrDefault(cf => cf.ISN_REF_FILE.ToString() == file.LID) == null);

			if (addEdsTask && !task.File.Any(f => f.LID == edsTask.LID))
				task.File.Insert(0, edsTask);

			task.File.ForEach(f => f.ModificationTime = null);
		}

		/// <summary>
		/// Создание расширений для Паспорта. Вызов расширений.
		/// </summary>
		public void CreateExpansion()
		{
			// For each extension, finds the main document and loads its entity by parsing
			// DocumentID as Int64. The extension is skipped when there is no main document or no
			// entity.
			var expansionExtension = ExtensionManager.Instance.Get<IExpansionExtension>();

			foreach (var expansion in expansionExtension)
			{
				var mainDocument = Passport.DocumentList.Document.FirstOrDefault(d => d.MainDocument);

				if (mainDocument != null)
				{
					var doc = new DOC_RC_Ref(Convert.ToInt64(mainDocument.DocumentID)).Entity;

					if (doc != null)
					{
						expansion.FillPassport(Passport, doc);
					}
				}
			}
		}
	}
}
