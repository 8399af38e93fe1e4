/*
 * Prepares an outgoing exchange message before it is sent. It fills a reply header from an
 * incoming document, prunes task data according to send options, strips addresses or regions,
 * clears LID values across the whole message, and assigns exchange UIDs. All methods work on the
 * shared fields Header, TaskList, DocumentList and Notification, which are never created here and
 * must be assigned first. ExportBuilder supplies the sender and the owner organization.
 * CreateRequiredUID parses LIDs with long.Parse, while RemoveAllLID sets them to null, so UIDs
 * have to be created before LIDs are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Task = Briraria.Delo.XSD.Task;

namespace Briraria.Delo.Sev.Service
{
	class PassportBuilder<T>
	{
		internal ExportBuilder ExportBuilder { get; set; }
		/// <summary>
		/// Result object of the unconstrained type T; nothing in this class reads or writes it.
		/// </summary>
		internal T Passport { get; set; }
		/// <summary>
		/// Header and the lists below are shared by every method here and are dereferenced without
		/// null checks, except TaskList in RemoveAllLID and Notification in RemoveAllLID.
		/// </summary>
		protected MessageHeader Header;
		protected List<Task> TaskList;
		protected List<Document> DocumentList;
		protected Notification Notification;

		/// <summary>
		/// Takes the sender from ExportBuilder and stops the export with a SevLogicException, code
		/// -1, when the own organization has no exchange UID. A message without a sender UID is
		/// never produced.
		/// </summary>
		protected Sender CreateSender()
		{
			var sender = ExportBuilder.CreateSender();
			if (string.IsNullOrEmpty(sender.Contact.Organization.UID))
				throw new SevLogicException(AppTrace.Err("Своя организация не имеет уникального идентификатора в системе СЭВ.").Message, -1);
			return sender;
		}

		/// <summary>
		/// Builds the header of a reply to initialDocInfo. ReturnID is copied from it, and the
		/// recipient becomes the original sender's contact and EDMS. Notification.InitialDoc is set
		/// to point at the original main document.
		/// </summary>
		internal void BuildReportHeader(string messageID, DocumentInfo initialDocInfo, DocumentMessageType messageType)
		{
			Header.MessageID = messageID;
			Header.Version = "1.0";
			Header.Time = DateTime.Now;
			Header.MessageType = messageType;
			Header.ReturnID = initialDocInfo.Header.ReturnID;
			Header.ResourceID = 0;
			Header.Sender = CreateSender();
			Header.Recipient = new Recipient
			{
				Contact = new List<Contact> { initialDocInfo.Header.Sender.Contact },
				EDMS = initialDocInfo.Header.Sender.EDMS
			};
			// Single throws when the incoming document list has no main document or more than one.
			var mainDoc = initialDocInfo.DocumentList.Document.Single(d => d.MainDocument);

			Notification.InitialDoc = new InitialDoc
			{
				UID = mainDoc.UID,
				VersionUID = mainDoc.VersionUID,
				Number = mainDoc.RegistrationInfo.Number,
				Date = mainDoc.RegistrationInfo.Date,
				Group = mainDoc.Group
			};
		}

		/// <summary>
		/// Clears a parent reference whose TaskID is not among the tasks being sent. For example,
		/// with tasks A and B where B's parent is C, B.Parent.TaskID becomes null, but the Parent
		/// object itself stays.
		/// </summary>
		protected void RemoveAbsentTaskParent()
		{
			// Deferred query that is re-enumerated on each Contains call. This is fine because
			// only Parent fields change, not the list.
			var uids = TaskList.Select(t => t.TaskID);
			foreach (var task in TaskList)
			{
				if (task.Parent != null && !string.IsNullOrEmpty(task.Parent.TaskID) && !uids.Contains(task.Parent.TaskID))
				{
					task.Parent.TaskID = null;
				}
			}
		}

		/// <summary>
		/// Each option whose Include is false nulls or empties the matching task part. Control
		/// fields are touched only when Control exists.
		/// </summary>
		protected void ClearTaskByOption(Task task, SendTaskOptions option)
		{
			if (!option.Category.Include)
				task.Category = null;
			if (task.Control != null)
			{
				if (!option.Controller.Include)
					task.Control.Contact = null;
				if (!option.Summary.Include)
					task.Control.Summary = null;
				if (!option.Resume.Include)
					task.Control.Resume = null;
				if (!option.PlanDate.Include)
					task.Control.Deadline = null;
				if (!option.FactDate.Include)
					task.Control.FactDate = null;
				if (!option.ControlState.Include)
					task.Control.State = null;
			}
			if (!option.Note.Include)
				task.Note = null;
			if (!option.Text.Include)
				task.Text = null;
			// The && binds tighter than ||. With None every executor is removed, with Responsible
			// only non-responsible ones are removed, and any other value keeps all executors.
			task.Executor.RemoveAll(exe => option.Executor.Include == ExecutorInclude.None || option.Executor.Include == ExecutorInclude.Responsible && !exe.Responsible);
			// Three cases: if the report is excluded, its fields and files are cleared. If the
			// report is included but files are excluded, only files are cleared. Otherwise, files
			// are filtered by extension and size.
			if (!option.Executor.Report.Include)
			{
				foreach (var executor in task.Executor)
				{
					executor.Date = null;
					executor.File.Clear();
					executor.Status = null;
					executor.Text = null;
					executor.UID = null;
				}
			}
			else if (!option.Executor.File.Include)
			{
				foreach (var executor in task.Executor)
				{
					executor.File.Clear();
				}
			}
			else
			{
				var exeOption = option.Executor.FileOptions;
				var extFilter = new FileExtFilter(exeOption.Extensions);
				// A missing MaxLength becomes 0, which disables the size check below.
				var maxLength = exeOption.MaxLength.GetValueOrDefault();
				Func<DeloFile, bool> validateFileLength = file =>
				{
					if (maxLength != 0 && file.Size.HasValue)
					{
						// Decimal division avoids integer truncation. With MaxLength 2, a Size of
						// 2048 gives 2 and is kept, while 2049 gives about 2.001 and is removed. A
						// file without a Size always passes.
						return ((decimal)file.Size.Value / 1024) <= maxLength;
					}
					return true;
				};
				// The extension is taken from the file's Description, not from a separate name
				// field.
				task.Executor.ForEach(exe => exe.File.RemoveAll(f => !extFilter.IsValidExt(f.Description) || !validateFileLength(f)));
			}
			if (!option.File.Include)
				task.File.RemoveAll(f => f.Description != task.TaskID + ".txt");
		}

		/// <summary>
		/// If both flags are true, nothing changes. If addrInc is false, whole address lists are
		/// cleared. If only regInc is false, addresses stay but their Region is nulled.
		/// Notification contacts are not visited.
		/// </summary>
		protected void RemoveAddress(bool addrInc, bool regInc)
		{
			if (addrInc && regInc)
				return;
			foreach (var rc in Header.Recipient.Contact)
			{
				RemoveAddress(rc, addrInc, regInc);
			}
			RemoveAddress(Header.Sender.Contact, addrInc, regInc);
			foreach (var doc in DocumentList)
			{
				foreach (var adr in doc.Addressee)
				{
					RemoveAddress(adr.Contact, addrInc, regInc);
					RemoveAddress(adr.PrivatePerson, addrInc, regInc);
				}
				foreach (var appr in doc.Approval)
				{
					RemoveAddress(appr.Contact, addrInc, regInc);
				}
				foreach (var author in doc.Author)
				{
					RemoveAddress(author.Contact, addrInc, regInc);
					RemoveAddress(author.PrivatePerson, addrInc, regInc);
				}
				foreach (var visa in doc.Visa)
				{
					RemoveAddress(visa.Contact, addrInc, regInc);
				}
				foreach (var writer in doc.Writer)
				{
					RemoveAddress(writer.Contact, addrInc, regInc);
				}
			}
			foreach (var task in TaskList)
			{
				if (task.Author != null)
					RemoveAddress(task.Author.Contact, addrInc, regInc);
				if (task.Control != null)
					RemoveAddress(task.Control.Contact, addrInc, regInc);
				foreach (var executor in task.Executor)
				{
					RemoveAddress(executor.Contact, addrInc, regInc);
				}
			}
		}

		private void RemoveAddress(PrivatePerson pp, bool addrInc, bool regInc)
		{
			if (pp == null)
				return;
			if (!addrInc)
			{
				pp.Address.Clear();
			}
			else if (!regInc)
			{
				pp.Address.ForEach(addr => addr.Region = null);
			}
		}

		private void RemoveAddress(Contact c, bool addrInc, bool regInc)
		{
			if (c == null)
				return;
			if (!addrInc)
			{
				c.Address.Clear();
			}
			else if (!regInc)
			{
				c.Address.ForEach(addr => addr.Region = null);
			}
		}

		#region RemoveLid
		/// <summary>
		/// Nulls LID values across the header, documents, tasks and notification, descending
		/// through contacts, addresses, files and signatures.
		/// </summary>
		internal void RemoveAllLID()
		{
			foreach (var rc in Header.Recipient.Contact)
			{
				RemoveLID(rc);
			}
			RemoveLID(Header.Recipient.EDMS);
			RemoveLID(Header.Sender.Contact);
			RemoveLID(Header.Sender.EDMS);
			foreach (var doc in DocumentList)
			{
				RemoveLID(doc.Access);
				foreach (var adr in doc.Addressee)
				{
					RemoveLID(adr.Contact);
					RemoveLID(adr.PrivatePerson);
				}
				foreach (var author in doc.Author)
				{
					RemoveLID(author.Contact);
					RemoveLID(author.PrivatePerson);
				}
				foreach (var file in doc.File)
				{
					RemoveLID(file);
				}
				RemoveLID(doc.Group);
				doc.LID = null;
				foreach (var link in doc.Link)
				{
					link.LID = null;
					RemoveLID(link.LinkType);
				}
				foreach (var rubric in doc.Rubric)
				{
					rubric.LID = null;
				}
				foreach (var visa in doc.Visa)
				{
					RemoveLID(visa.Contact);
				}
				foreach (var writer in doc.Writer)
				{
					RemoveLID(writer.Contact);
				}
				foreach (var approval in doc.Approval)
				{
					approval.LID = null;
					RemoveLID(approval.Contact);
					RemoveLID(approval.ParentContact);
					foreach (var file in approval.File)
					{
						RemoveLID(file);
					}
				}
			}
			var tasks = TaskList;
			// TaskList may be null here, unlike in the other methods.
			if (tasks != null)
				foreach (var task in tasks)
				{
					if (task.Author != null)
						RemoveLID(task.Author.Contact);
					RemoveLID(task.Category);
					if (task.Control != null)
						RemoveLID(task.Control.Contact);
					foreach (var executor in task.Executor)
					{
						RemoveLID(executor.Contact);
						RemoveLID(executor.Status);
						foreach (var file in executor.File)
						{
							RemoveLID(file);
						}
						executor.LID = null;
					}
					foreach (var file in task.File)
					{
						RemoveLID(file);
					}
					task.LID = null;
				}
			if (Notification != null)
			{
				foreach (var notif_ans in Notification.Answer)
				{
					RemoveLID(notif_ans.Type);
				}
				foreach (var notif_fwd in Notification.Forwarding)
				{
					RemoveLID(notif_fwd.Contact);
				}
				RemoveLID(Notification.InitialDoc);
				// InitialDoc is null-checked before its Group is read; the call above already
				// tolerates null.
				if (Notification.InitialDoc != null)
					RemoveLID(Notification.InitialDoc.Group);
				foreach (var notif_redir in Notification.Redirection)
				{
					RemoveLID(notif_redir.Contact);
					RemoveLID(notif_redir.PrivatePerson);
					RemoveLID(notif_redir.Type);
				}
				foreach (var notif_dir in Notification.Direction)
				{
					RemoveLID(notif_dir.Contact);
				}
				foreach (var addrReg in Notification.AddresseeRegNotification)
				{
					RemoveLID(addrReg.Contact);
					RemoveLID(addrReg.DeliveryType);
				}
			}
		}

		private void RemoveLID(PrivatePerson pp)
		{
			if (pp == null)
				return;
			pp.Address.ForEach(a => RemoveLID(a));
			pp.LID = null;
		}

		private void RemoveLID(DeloFile f)
		{
			if (f == null)
				return;
			// Each signature's LID is cleared, along with the LID of the contact inside its
			// EDSContact.
			f.EDS.ForEach(RemoveLID);
			f.LID = null;
			RemoveLID(f.Access);
		}

		private void RemoveLID(EDS eds)
		{
			if (eds == null)
				return;
			eds.LID = null;
			if (eds.EDSContact == null)
				return;
			RemoveLID(eds.EDSContact.Contact);
		}

		/// <summary>
		/// Only the contact's parts are cleared: address regions, department, official person and
		/// organization.
		/// </summary>
		private void RemoveLID(Contact c)
		{
			if (c == null)
				return;
			c.Address.ForEach(a => RemoveLID(a));
			RemoveLID(c.Department);
			RemoveLID(c.OfficialPerson);
			RemoveLID(c.Organization);
		}

		private void RemoveLID(Address a)
		{
			if (a == null)
				return;
			RemoveLID(a.Region);
		}

		/// <summary>
		/// Catch-all for any entity with a LID; a null entity is ignored.
		/// </summary>
		private void RemoveLID(DeloEntity de)
		{
			if (de == null)
				return;
			de.LID = null;
		}
		#endregion

		/// <summary>
		/// Assigns missing UIDs in ascending numeric LID order for documents, task files and tasks.
		/// long.Parse throws on a null or non-numeric LID. A document listed as an accompanying
		/// document of any document in the list, matched by DocumentID, gets no UID here.
		/// </summary>
		internal virtual void CreateRequiredUID()
		{
			var accomDocList = DocumentList.SelectMany(d => d.AccompDoc).ToList();

			foreach (var doc in DocumentList.OrderBy(d => long.Parse(d.LID)))
			{
				if (doc.UID == null && !accomDocList.Exists(a => a.DocumentID == doc.DocumentID))
					doc.UID = GetOrCreateDocUID<DOC_RC_Entity>(doc.LID);
				foreach (var file in doc.File.OrderBy(file => long.Parse(file.LID)))
				{
					if (file.UID == null)
						file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
					if (file.eTag == null)
						file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
				}
			}
			foreach (var task in TaskList.OrderBy(task => long.Parse(task.LID)))
			{
				if (task.UID == null)
					task.UID = GetOrCreateUID<RESOLUTION_Entity>(task.LID);
				foreach (var file in task.File.OrderBy(file => long.Parse(file.LID)))
				{
					if (file.UID == null)
						file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
					if (file.eTag == null)
						file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
				}
				foreach (var executor in task.Executor)
				{
					// Executor files are processed in list order, not sorted by LID.
					foreach (var file in executor.File)
					{
						if (file.UID == null)
							file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
						if (file.eTag == null)
							file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
					}
				}
			}
		}

		/// <summary>
		/// The entity name comes from TBase via EntitiesFactory. The key is ISN# followed by the
		/// id, scoped by the owner organization's DUE.
		/// </summary>
		protected string GetOrCreateUID<TBase>(string id) where TBase : EntityBase
		{
			return GetOrCreateUID(EntitiesFactory.GetEntityName(typeof(TBase)), id);
		}

		protected string GetOrCreateUID(string entityName, string id)
		{
			return AssociationHelper.GetOrCreateUID(entityName, "ISN#" + id, ExportBuilder.OwnerOrganiz.DUE);
		}

		protected string GetOrCreateDocUID<TBase>(string id) where TBase : EntityBase
		{
			var ownerDue = ExportBuilder.OwnerOrganiz.DUE;

			// Same as GetOrCreateUID, but the owner DUE is passed twice to the four-argument
			// overload.
			return AssociationHelper.GetOrCreateUID(EntitiesFactory.GetEntityName(typeof(TBase)), "ISN#" + id, ownerDue, ownerDue);
		}

		protected string GetOrCreatePrjBatchUID(string id)
		{
			var ownerDue = ExportBuilder.OwnerOrganiz.DUE;

			// Batch UIDs use the fixed entity name PRJ_RC.PRJ_BATCH with the same ISN# key format.
			return AssociationHelper.GetOrCreateUID("PRJ_RC.PRJ_BATCH", "ISN#" + id, ownerDue, ownerDue);
		}
	}
}
