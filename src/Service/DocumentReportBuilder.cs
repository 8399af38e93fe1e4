/*
 * Builds the report message (a ReportInfo passport) that tells a participant organization what
 * happened to a document it sent. The constructor links the passport sections to an ExportBuilder.
 * BuildHeader fills the header, and BuildNotification adds the notification sections that are
 * enabled. RemoveInfo then prunes tasks and fields, ExportFileContents writes the attached files
 * into the message directory, and Save serializes the result. RemoveInfo works on the
 * Consideration and Report lists that BuildNotification fills, so it must be called after
 * BuildNotification. All methods share the Passport, the ExportBuilder, the owner, the participant
 * and the cached check of whether the participant is an IOD organization.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Briraria.Delo.Sev.Service
{
	/// <summary>
	/// Reuses the PassportBuilder helpers; the section properties set in the constructor point at
	/// this report's own lists.
	/// </summary>
	internal class DocumentReportBuilder : PassportBuilder<ReportInfo> 
	{
		private ORGANIZ_CL_Entity _owner;
		private SEV_PARTICIPANT_Entity _participant;

		/// <summary>
		/// Cached result of the IOD check: null or empty means it has not been computed yet, and
		/// after that the value is "0" or "1".
		/// </summary>
		private string _ParticipantIsIODOrganization;

		public DocumentReportBuilder(ORGANIZ_CL_Entity owner, SEV_PARTICIPANT_Entity participant)
		{
			_owner = owner;
			_participant = participant;

			this.Passport = new ReportInfo();
			// The ExportBuilder writes into the same passport under the file name Report.xml, so
			// every entity exported later lands in this report.
			this.ExportBuilder = new ExportBuilder(this.Passport, "Report.xml", 8);
			this.ExportBuilder.OwnerOrganiz = _owner;
			this.ExportBuilder.CheckLinkedOrganiz = true;
			this.ExportBuilder.AccessibleToWho = null;
			// These are aliases to the passport's own objects, so anything the base class adds
			// through them appears in the serialized report.
			this.Header = this.Passport.Header;
			this.DocumentList = this.Passport.DocumentList.Document;
			this.TaskList = this.Passport.TaskList.Task;
			this.Notification = this.Passport.Notification;
		}
		
		/// <summary>
		/// Each call creates a fresh MessageID and timestamp. The recipient contact comes from the
		/// participant's organization, and InitialDoc identifies the reported document from the
		/// values in parms.
		/// </summary>
		public void BuildHeader(ReportHeaderParms parms, DocumentMessageType messageType)
		{
			this.Passport.Header.MessageID = Guid.NewGuid().ToString();
			this.Passport.Header.Version = "1.0";
			this.Passport.Header.Time = DateTime.Now;
			this.Passport.Header.MessageType = messageType;
			this.Passport.Header.ReturnID = parms.RETURN_ID;
			this.Passport.Header.ResourceID = 0;

			this.Passport.Header.Sender = this.ExportBuilder.CreateSender();
			this.Passport.Header.Recipient = new Recipient()
			{
				Contact = new List<Contact>()
						{
							ExportBuilder.CreateContact(_participant.ORGANIZ_Ref, null)
						},

				EDMS = new EDMS() 
				{ 
					Version = parms.EDMS_VERSION,
					Name = parms.EDMS_NAME,
					UID = parms.EDMS_UID
				}
			};

			this.Passport.Notification.InitialDoc = new InitialDoc()
			{
				UID = parms.DOC_UID,
				VersionUID = parms.DOC_VERSION_UID,
				Number = parms.DOC_NUMBER,
				Date = parms.DOC_DATE,
				Group = new Group()
				{
					Name = parms.DOC_GROUP,
					UID = parms.DOC_GROUP_UID
				}
			};
		}

		/// <summary>
		/// A section is built only when both the participant's subscription and the rule enable it.
		/// Addressee registration depends only on the subscription. The values in tasks are
		/// incoming task UIDs, which are matched against the document's resolutions.
		/// </summary>
		public void BuildNotification(DOC_RC_Entity document, SendReportRule rule, Subscriptions subscriptions, params string[] tasks)
		{
			if (subscriptions.Registration.Include && rule.NotificationConfig.Registration.Include)
			{
				this.Registration(document);
			}

			if (subscriptions.Forwarding.Include && rule.NotificationConfig.Forwarding.Include != ForwardingInclude.None)
			{
				this.Forwarding(document, rule.NotificationConfig.Forwarding.Include);
			}

			if (subscriptions.Redirection.Include && rule.NotificationConfig.Redirection.Include)
			{
				this.Redirection(document);
			}

			if (subscriptions.Consideration.Include && rule.NotificationConfig.Consideration.Include != ConsiderationInclude.None)
			{
				this.Consideration(document, rule.NotificationConfig.Consideration.Include, tasks);
			}

			if (subscriptions.Report.Include && rule.NotificationConfig.Report.Include)
			{
				this.Report(document, tasks);
			}

			if (subscriptions.Answer.Include && rule.NotificationConfig.Answer.Include)
			{
				this.Answer(document);
			}

			if (subscriptions.AddresseeRegSubscription.Include)
			{
				this.AddresseeRegistration(document);
			}
		}

		/// <summary>
		/// Выгружает содержимое файлов.
		/// </summary>
		/// <param name="msgDirectory">Директория МЭДО</param>
		public void ExportFileContents(string msgDirectory)
		{
			// The callback runs once for each resource to export and receives its file name, its
			// ISN and whether it is a reference file.
			this.ExportBuilder.ExportFileContents((resourceName, isn, isRefFile) =>
			{
				var filePath = Path.Combine(msgDirectory, resourceName);
				if (isRefFile)
				{
					// CreateNew throws if the file already exists. A failed ref-file read is logged
					// and rethrown, so no report goes out with an empty or partial file.
					using (var fileStream = File.Open(filePath, FileMode.CreateNew))
					{
						try
						{
							RefFileHelper.OpenFile(new REF_FILE_Ref(isn), fileStream);
						}
						catch (Exception ex)
						{
							AppTrace.Warn(ex.Message);
							throw;
						}
					}
				}
				else
				{
					// Non-reference resources are fetched as a scalar from GET_EDS_DATA by ISN and
					// cast to a byte array; File.WriteAllBytes overwrites any existing file at the
					// path.
					var data = WorkContext.Current.Head.FetchScalar("GET_EDS_DATA", isn);
					File.WriteAllBytes(filePath, (byte[])data);
				}
			});
		}

		public void RemoveInfo(SendReportRule rule)
		{
			// Keeps only tasks that some Consideration or Report entry refers to by TaskID.
			this.Passport.TaskList.Task.RemoveAll(task => this.Passport.Notification.Consideration.FirstOrDefault(cons => cons.TaskID == task.TaskID) == null && this.Passport.Notification.Report.FirstOrDefault(rep => rep.TaskID == task.TaskID) == null);

			this.Passport.TaskList.Task.ForEach(t =>
			{
				// Clears executor file modification times, the interim control date and the
				// project priority and status on every remaining task.
				t.Executor.ForEach(ex => ex.File.ForEach(f => f.ModificationTime = null));
				if (t.Control != null)
				{
					t.Control.InterimDate = null;
				}
				t.ProjectPriority = null;
				t.ProjectStatus = null;
			});

			// Each Consideration's task was kept by the RemoveAll above, so First finds it
			// whenever that task was exported.
			var considerationTasks = this.Passport.Notification.Consideration.Select(cons => this.Passport.TaskList.Task.First(t => t.TaskID == cons.TaskID));
			foreach (Task task in considerationTasks)
			{
				this.ClearTaskByOption(task, rule.ScriptConfig.Task);
				task.File.Clear();
			}

			// Report tasks are cleared with options that take only the executor file settings from
			// the rule; every other option keeps its default value.
			var executorTaskOptions = new Sev.XSD.Rule.SendTaskOptions();
			executorTaskOptions.Executor.File = rule.ScriptConfig.Task.Executor.File;
			executorTaskOptions.Executor.FileOptions = rule.ScriptConfig.Task.Executor.FileOptions;

			var reportTasks = this.Passport.Notification.Report.Select(rep => this.Passport.TaskList.Task.First(t => t.TaskID == rep.TaskID));			
			foreach (Task task in reportTasks)
			{
				// Keeps only executors that have a date and whose organization LID equals the
				// owner organization's DUE.
				task.Executor.RemoveAll(r => r.Date == null || r.Contact.Organization.LID != this.ExportBuilder.OwnerOrganiz.DUE);
				this.ClearTaskByOption(task, executorTaskOptions);
				task.File.Clear();
			}

			this.RemoveAddress(rule.ScriptConfig.Contact.Address.Include, rule.ScriptConfig.Contact.Address.Region.Include);

			// Runs last, so parent links are checked against the pruned task list.
			this.RemoveAbsentTaskParent();
		}
		
		public void Save(string msgDirectory)
		{
			this.ExportBuilder.Save(msgDirectory, SevSerializer.ReportInfoSerializer);
		}
		
		/// <summary>
		/// Replaces any earlier Registration and exports the document itself to get the DocumentID.
		/// </summary>
		private void Registration(DOC_RC_Entity document)
		{
			this.Passport.Notification.Registration = new Registration()
			{
				SystemDate = document.INS_DATE,
				DocumentID = this.ExportBuilder.Export(document)
			};
		}
		
		/// <summary>
		/// With All, every forward is reported; with any other value only the first in list order
		/// is. For example, three forwards with First give one Forwarding entry.
		/// </summary>
		private void Forwarding(DOC_RC_Entity document, ForwardingInclude include)
		{
			if (document.FORWARD_List.Count == 0)
			{
				return;
			}

			var forwards = include == ForwardingInclude.All
				? document.FORWARD_List
				: new List<FORWARD_Entity>() { document.FORWARD_List.First() };

			var forwardings = forwards.Select(f => new Forwarding()
			{
				Date = f.SEND_DATE,
				Contact = this.ExportBuilder.CreateContact(f.ADRESAT_Ref)
			});

			this.Passport.Notification.Forwarding.AddRange(forwardings);
		}
		
		private void Redirection(DOC_RC_Entity document)
		{
			// Only sends that have a date and no DUE_DEP are reported. Contact is filled only when
			// DUE_ORGANIZ is set, and PrivatePerson only when a citizen is linked.
			var redirections = document.REF_SEND_List
				.Where(rs => rs.SEND_DATE != null && rs.DUE_DEP == null)
				.Select(rs => new Redirection()
				{
					Date = rs.SEND_DATE.Value,
					Type = this.ExportBuilder.Classif<Briraria.Delo.XSD.DeliveryType>(rs.DELIVERY_Ref),
					Contact = rs.DUE_ORGANIZ == null ? null : ExportBuilder.CreateContact(rs.ORGANIZ_Ref, rs.CONTACT_Ref, rs.SEND_PERSON),
					PrivatePerson = rs.ISN_CITIZEN == null ? null : this.ExportBuilder.CreatePrivatePerson(rs.CITIZEN_Ref.Entity)
				});

			this.Passport.Notification.Redirection.AddRange(redirections);
		}

		/// <summary>
		/// pairs maps the ISN of each resolution matched to an incoming UID to that UID. These
		/// matched resolutions are never reported themselves; they only serve as anchors for
		/// InitialTaskUID.
		/// </summary>
		private void Consideration(DOC_RC_Entity document, ConsiderationInclude include, params string[] uids)
		{
			var doc = new DOC_RC_Helper() { DocRc = document };
			var resolutionHelper = doc.ResolutionTreeHelper;
			var resolutions = resolutionHelper.GetItems(ResolutionKind.Concrete)
								.ToList();
			// Only resolutions with CONFIDENTIONAL 0 are reported, but the full list is still used
			// for matching UIDs and searching ancestors.
			var unSecyreResolutions = resolutions.Where(r => r.CONFIDENTIONAL == 0).ToList();
			var pairs = new Dictionary<long, string>();
			foreach (string uid in uids)
			{
				var resRefs = AssociationHelper.ResolutionRef(uid);
				// SingleOrDefault throws if more than one reference for the UID matches a
				// resolution of this document.
				var r = resRefs.SingleOrDefault(ar => resolutions.Any(docRes => docRes.Ref.SameAs(ar)));
				if (r != null)
				{
					pairs.Add(r.ISN_RESOLUTION, uid);
				}
			}

			foreach (var res in unSecyreResolutions)
			{
				if (pairs.ContainsKey(res.ISN_RESOLUTION))
				{
					continue;
				}

				switch (include)
				{
					// First keeps top-level resolutions and those whose parent was matched to a
					// UID. Example: R1 is matched, R2 is under R1 and R3 is under R2; R2 is
					// reported and R3 is skipped.
					case ConsiderationInclude.First:
						if (res.ISN_PARENT_RESOLUTION.HasValue &&
							!pairs.ContainsKey(res.ISN_PARENT_RESOLUTION.Value))
						{
							continue;
						}
						break;
					case ConsiderationInclude.Last:
						// Last skips any resolution that has a non-confidential descendant, so in
						// the example above only R3 is reported.
						var descR = unSecyreResolutions.FirstOrDefault(r => resolutionHelper.IsDescendant(r, res));
						if (descR != null)
						{
							continue;
						}
						break;
					case ConsiderationInclude.All:
					default:
						break;
				}

				string initialTaskUID = null;
				// When the parent is not matched, TryGetValue leaves initialTaskUID null and the
				// loop searches for a matched ancestor. Top-level resolutions keep null.
				if (res.ISN_PARENT_RESOLUTION.HasValue && !pairs.TryGetValue(res.ISN_PARENT_RESOLUTION.Value, out initialTaskUID))
				{
					// The first matched ancestor in list order wins.
					foreach (var dRes in resolutions)
					{
						if (!pairs.ContainsKey(dRes.ISN_RESOLUTION))
						{
							continue;
						}

						if (resolutionHelper.IsDescendant(res, dRes))
						{
							initialTaskUID = pairs[dRes.ISN_RESOLUTION];
							break;
						}
					}
				}

				this.Passport.Notification.Consideration.Add(new Consideration()
				{
					TaskID = this.ExportBuilder.Export(res),
					InitialTaskUID = initialTaskUID
				});
			}
		}

		/// <summary>
		/// Each incoming UID is looked up among the document's resolutions. UIDs with no match are
		/// logged and skipped, and SingleOrDefault throws if more than one matches.
		/// </summary>
		private void Report(DOC_RC_Entity document, params string[] uids)
		{
			var doc = new DOC_RC_Helper() { DocRc = document };
			var resolutions = doc.ResolutionTreeHelper.GetItems(ResolutionKind.Concrete).ToList();

			foreach (var uid in uids)
			{
				AppTrace.Info("Обработка поручения UID={0}", uid);

				var resRefs = AssociationHelper.ResolutionRef(uid);

				var resolution = resolutions.SingleOrDefault(r => resRefs.Any(ar => ar.SameAs(r.Ref)));
				if (resolution == null)
				{
					AppTrace.Info("Поручение UID={0} отсутствует", uid);
					continue;
				}

				// The resolution is reloaded so the checks below read current stored values;
				// CheckIODOrganization then disables confidential files for participants that are
				// not IOD organizations.
				resolution = resolution.Reload(LoadOptions.Reload);
				CheckIODOrganization(resolution);

				// A report is sent only if the resolution has a SEND_DATE and at least one reply
				// whose DUE starts with "0." and has a REPLY_DATE.
				if (resolution.SEND_DATE == null || resolution.REPLY_List.FirstOrDefault(r => r.DUE.StartsWith("0.") && r.REPLY_DATE != null) == null)
				{
					AppTrace.Info("У поручения UID={0} отсутствует значение SEND_DATE или отсутствуют отчеты исполнителей", uid);
					continue;
				}

				this.Passport.Notification.Report.Add(new TaskReport() { TaskID = this.ExportBuilder.Export(resolution) });
			}
		}

		private void Answer(DOC_RC_Entity document)
		{
			// Candidate answers are linked documents of kind Outgoing; a missing kind counts as
			// the default value and does not match.
			var answers = document.REF_LINK_List
				.Where(rl => rl.KIND_LINKED_DOC.GetValueOrDefault() == KIND_DOC.Outgoing)
				.Select(rl => rl.LINKED_DOC_Ref.Entity);
			foreach (var answer in answers)
			{
				// Only answers created strictly after this document count.
				if (answer.INS_DATE <= document.INS_DATE)
				{
					continue;
				}

				// Each dated send of the answer to the participant's organization becomes its own
				// Answer entry, and the answer document is exported for each one.
				var answersRefSends = answer.REF_SEND_List.Where(r => r.SEND_DATE != null && r.DUE_ORGANIZ == this._participant.DUE_ORGANIZ)
											.Select(r => new Answer()
											{
												Date = r.SEND_DATE.Value,
												DocumentID = this.ExportBuilder.Export(answer),
												Type = this.ExportBuilder.Classif<Briraria.Delo.XSD.DeliveryType>(r.DELIVERY_Ref)
											});
				this.Passport.Notification.Answer.AddRange(answersRefSends);
			}
		}

		private void AddresseeRegistration(DOC_RC_Entity document)
		{
			// находим эдс рассылки МЭДО
			var medoQuery = new Query<DELIVERY_CL_Entity>(LoadMode.Load);
			// The delivery classifier is looked up by its name; if no entry is found, no addressee
			// registration is produced.
			medoQuery.TextCriterion<String>(d => d.CLASSIF_NAME, "МЭДО", true);
			var medoDelivery = EntityHelper.Search(medoQuery).FirstOrDefault();

			if (medoDelivery == null)
			{
				return;
			}

			// Only sends through that delivery with ANSWER 2 or 3 are considered, and sends to
			// citizens are excluded.
			var refSends = document.REF_SEND_List.Where(rs => rs.ISN_DELIVERY == medoDelivery.ISN_LCLASSIF && (rs.ANSWER == 2 || rs.ANSWER == 3) && rs.ISN_CITIZEN == null);
			foreach (var refSend in refSends)
			{
				RegistrationInfo regInfo = null;
				// Registration date and number are filled only for ANSWER 2 with a REG_DATE.
				// ResutlType below is "1" for ANSWER 2 and "0" for ANSWER 3.
				if (refSend.ANSWER == 2)
				{
					if (refSend.REG_DATE != null)
					{
						regInfo = new RegistrationInfo()
						{
							Date = refSend.REG_DATE.Value,
							Number = refSend.REG_N
						};
					}
				}

				// A send with neither a department nor a contact cannot be addressed and is
				// skipped. A department takes precedence over a contact.
				if (string.IsNullOrEmpty(refSend.DUE_DEP) && refSend.ISN_CONTACT == null)
				{
					continue;
				}

				Briraria.Delo.XSD.Contact contact = null;
				if (!string.IsNullOrEmpty(refSend.DUE_DEP))
				{
					contact = this.ExportBuilder.CreateContact(refSend.DEP_Ref);
				}
				else
				{
					var cnt = refSend.CONTACT_Ref.Entity;
					contact = this.ExportBuilder.CreateContact(null, cnt.ORGANIZ_CL_Ref.Entity, cnt);
				}
				var addresseRegistration = new AddresseRegistration()
				{
					ResutlType = (refSend.ANSWER == 3 ? 0 : 1).ToString(),
					DeliveryType = new Briraria.Delo.XSD.DeliveryType()
					{
						LID = medoDelivery.ISN_LCLASSIF.ToString(),
						Name = medoDelivery.CLASSIF_NAME,
						UID = this.GetOrCreateUID<DELIVERY_CL_Entity>("ISN#" + medoDelivery.ISN_LCLASSIF)
					},
					Contact = contact,
					RegistrationInfo = regInfo
				};
				this.Passport.Notification.AddresseeRegNotification.Add(addresseRegistration);
			}
		}

		/// <summary>
		/// Uses the same conditions as BuildNotification, so it is true exactly when at least one
		/// section method would run. A section may still add nothing. Both methods must be kept in
		/// sync.
		/// </summary>
		public bool HasSubscriptions(SendReportRule rule, Subscriptions subscriptions)
		{
			return subscriptions.Registration.Include && rule.NotificationConfig.Registration.Include ||
					subscriptions.Forwarding.Include && rule.NotificationConfig.Forwarding.Include != ForwardingInclude.None ||
					subscriptions.Redirection.Include && rule.NotificationConfig.Redirection.Include ||
					subscriptions.Consideration.Include && rule.NotificationConfig.Consideration.Include != ConsiderationInclude.None ||
					subscriptions.Report.Include && rule.NotificationConfig.Report.Include ||
					subscriptions.Answer.Include && rule.NotificationConfig.Answer.Include ||
					subscriptions.AddresseeRegSubscription.Include;
		}

		/// <summary>
		/// Searches the IOD_ORG user list of ORGANIZ_CL for the participant organization's ISN_NODE
		/// and reads only the total record count. The answer is cached for the lifetime of the
		/// builder.
		/// </summary>
		private bool ParticipantIsIODOrganization
		{
			get
			{
				if (string.IsNullOrEmpty(this._ParticipantIsIODOrganization))
				{
					var userListQuery = new Query<USER_LISTS_Entity>(LoadMode.CriteriaListOnly);
					userListQuery.SetCriterion(ul => ul.NAME, "IOD_ORG");
					userListQuery.SetCriterion(ul => ul.LIST_KIND, 1);
					userListQuery.SetCriterion(ul => ul.CLASSIF_ID, USER_LISTS_Helper.ClassifId("ORGANIZ_CL"));
					userListQuery.SetCriterion(ul => ul.ISN_LCLASSIF, -99L);
					userListQuery.SA.Criteria.Add("LIST_ITEMS.REF_ISN", this._participant.ORGANIZ_Ref.Entity.ISN_NODE.ToString());
					EntityHelper.Search(userListQuery);
					this._ParticipantIsIODOrganization = userListQuery.SA.TotalRecords == 0 ? "0" : "1";
				}

				return this._ParticipantIsIODOrganization != "0";
			}
		}

		/// <summary>
		/// For participants that are not IOD organizations, every file whose security level is
		/// confidential gets SEND_ENABLED = 0 on the in-memory entity. Files without a SECURLEVEL
		/// are left unchanged.
		/// </summary>
		public void CheckIODOrganization(DOC_RC_Entity document)
		{
			if (!this.ParticipantIsIODOrganization)
			{
				document.REF_FILE_List.ForEach(file =>
				{
					if (file.SECURLEVEL != null && file.SECURITY_CL_Ref.Entity.CONFIDENTIONAL == 1)
					{
						file.SEND_ENABLED = 0;
					}
				});
			}
		}

		/// <summary>
		/// Same rule as the document overload, applied to a resolution's files; Report calls it
		/// after reloading the resolution.
		/// </summary>
		public void CheckIODOrganization(RESOLUTION_Entity resolution)
		{
			if (!this.ParticipantIsIODOrganization)
			{
				resolution.REF_FILE_List.ForEach(file =>
				{
					if (file.SECURLEVEL != null && file.SECURITY_CL_Ref.Entity.CONFIDENTIONAL == 1)
					{
						file.SEND_ENABLED = 0;
					}
				});
			}
		}
	}
}
