/*
 * Handles two manual SEV operations started from the UI on message folders under the Manual
 * subfolder of the configured SEV directory: sending a failure report for a received envelope, and
 * updating a registered document from a received message. Both resolve the client path against
 * Manual, reject anything that normalizes outside it, then read DocInfo.xml and look up the
 * recipient organization. Each report folder produced by ReportMessageHelper gets a sibling .env
 * envelope addressed to that report's recipient participant. SevHelper builds the editing report
 * after an update, and the Extention methods convert SEV result types into the email result types
 * returned by UpdateDocumentTyped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Email;
using Briraria.Delo.Sev.Service;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Utils;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities.Helpers;
using Failure = Briraria.Delo.XSD.Failure;
using Organization = Briraria.Delo.XSD.Organization;
using DocumentInfo = Briraria.Delo.XSD.DocumentInfo;
using ReportInfo = Briraria.Delo.XSD.ReportInfo;
using System.Linq;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD.Email;

namespace Briraria.Delo.Sev
{
	public class UIServiceOperations
	{
		/// <summary>
		/// Expects envelopPath to be relative to the Manual folder and to point at an envelope file
		/// whose MessageDir names the message folder beside it. A null failureText becomes an empty
		/// failure text.
		/// </summary>
		public void SendFailure(RequestContextBase context, string envelopPath, string failureText)
		{
			AppTrace.Info("Вызов UIServiceOperations.SendFailure. UserName = {0}, SessionID = {1}.",
				UserContext.Current.USER_CL.CLASSIF_NAME,
				context.ISL_SID);

			envelopPath = envelopPath ?? String.Empty;

			// A leading backslash would make the path rooted, and Path.Combine would then discard
			// manualDir. Stripping it keeps the path relative, so "\in\1.env" becomes "in\1.env".
			if (envelopPath.StartsWith("\\"))
				envelopPath = envelopPath.Substring(1, envelopPath.Length - 1);

			failureText = failureText ?? String.Empty;

			var sevDir = SevConfigHelper.GetDirectory();
			var manualDir = Path.GetFullPath(Path.Combine(sevDir, "Manual"));
			envelopPath = Path.GetFullPath(Path.Combine(manualDir, envelopPath));

			// GetFullPath has already resolved any ".." segments, so this check rejects paths that
			// leave Manual. The appended separator keeps a sibling such as "ManualOld" from
			// passing just because it shares the prefix. The comparison ignores case.
			var manualPrefix = Path.TrimEndingDirectorySeparator(manualDir) + Path.DirectorySeparatorChar;
			if (!envelopPath.StartsWith(manualPrefix, StringComparison.OrdinalIgnoreCase))
				throw AppTrace.Err("Неверный путь к конверту");

			var envelop = XmlSerializationHelper.DeserializeFromFile<Envelop>(envelopPath);

			var envelopDir = Path.GetDirectoryName(envelopPath);
			var messageDir = Path.Combine(envelopDir, envelop.MessageDir);

			var failure = new Failure
			              {
			              	Text = failureText
			              };

			var documentInfo = XmlSerializationHelper.DeserializeFromFile<DocumentInfo>(Path.Combine(messageDir, "DocInfo.xml"));
			// Only the first recipient contact is used, and First throws if there is none.
			var contact = documentInfo.Header.Recipient.Contact.First();

			var ownerOrganization = AssociationHelper.Entity<ORGANIZ_CL_Entity>(contact.Organization.UID);
			if (ownerOrganization == null)
				throw AppTrace.Err("Отсутствует участник СЭВ (Получатель)");

			// MakeFailure returns report directories, and each is expected to contain a
			// Report.xml.
			var failureDirectoryes = ReportMessageHelper.MakeFailure(documentInfo, ownerOrganization, failure, null);
			foreach (var failureDirectory in failureDirectoryes)
			{
				AppTrace.Info("Обработка директории отчета '{0}'", failureDirectory);

				var report = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(failureDirectory, "Report.xml"));
				var participant = ParticipantHelper.ParticipantByUID(report.Header.Recipient.Contact[0].Organization.UID);

				// The envelope references the directory by its last path segment. It is written
				// beside that directory as the directory path plus ".env", so directory "...\R1"
				// gets "...\R1.env".
				var failureEnvelope = DocumentMessageHelper.CreateEnvelope(participant.ISN_LCLASSIF, Path.GetFileName(failureDirectory), "Отчет СЭВ");
				XmlSerializationHelper.SerializeToFile(failureEnvelope, failureDirectory + ".env");
			}
		}

		/// <summary>
		/// Runs UpdateDocument and converts its result to the email result type. The Func extension
		/// lets a switch and list-building lambdas run inline in the initializer. Any state other
		/// than Full or Partial maps to None.
		/// </summary>
		public EmailDocumentUpdateResult UpdateDocumentTyped(RequestContextBase context,
			string rc_id,
			string dir)

		{
			var  sevDoc = UpdateDocument(context, rc_id, dir);
			return new EmailDocumentUpdateResult
			{
				State = sevDoc.State.Func(x => {
					                                       switch (x)
					                                       {
						                                       case SevDocumentUpdateState.Full: return EmailDocumentUpdateState.Full;
						                                       case SevDocumentUpdateState.Partial: return EmailDocumentUpdateState.Partial;
						                                       default:
							                                       {
								                                       return EmailDocumentUpdateState.None;
							                                       }
					                                       }
				                                       }),
				OfficialPerson = sevDoc.Func(x =>
				                        {
				                        	// OfficialPerson combines the found officials with the
				                        	// persons and departments recorded as missing, in that
				                        	// order. OfficialPersonDocWho holds only the missing
				                        	// ones.
				                        	var result = new List<OfficialPersonType>();
				                        	result.AddRange(x.OfficialPerson.Select(y => y.Cast()));
				                        	result.AddRange(x.DocWhoMissingPerson.Select(y => y.Cast()));
				                        	result.AddRange(x.DocWhoMissingDepartment.Select(y => y.Cast()));
				                        	return result;
				                        }).ToList(),
				OfficialPersonDocWho = sevDoc.Func(x =>
				                        {
				                        	var result = new List<OfficialPersonType>();
				                        	result.AddRange(x.DocWhoMissingPerson.Select(y => y.Cast()));
				                        	result.AddRange(x.DocWhoMissingDepartment.Select(y => y.Cast()));
				                        	return result;
				                        }).ToList(),
				Organization = sevDoc.Organization.Select(x => x.Cast()).ToList(),
				DocFileExtension = sevDoc.DocFileExtension,
				DocFileSize = sevDoc.DocFileSize,
				ResFileExtension = sevDoc.ResFileExtension,
				ResFileSize = sevDoc.ResFileSize,
				FileConfidentional = sevDoc.FileConfidentional,
				RepeatedExecutor = sevDoc.RepeatedExecutor.Select(x => x.Cast()).ToList(),
				NotDeletedExecutors = sevDoc.NotDeletedExecutors.Select(x => x.Cast()).ToList(),
				DeletedFileSecurity = sevDoc.DeletedFileSecurity,
				OwnerIsExternalExecutor = sevDoc.OwnerIsExternalExecutor
			};
		}

		/// <summary>
		/// rc_id must parse as a long document ISN, and dir must be non-empty and resolve inside
		/// the Manual folder. Each failure throws through AppTrace.Err.
		/// </summary>
		public SevDocumentUpdateResult UpdateDocument(RequestContextBase context, string rc_id, string dir)
		{
			AppTrace.Info("Вызов UIServiceOperations.UpdateDocument. UserName = {0}, SessionID = {1}.",
			              UserContext.Current.USER_CL.CLASSIF_NAME,
			              context.ISL_SID);

			var docISN = 0L;
			var docISNsource = rc_id ?? String.Empty;

			if (!long.TryParse(docISNsource, out docISN))
				throw AppTrace.Err("Неверный идентификатор документа");

			var localDir = dir ?? String.Empty;

			if (String.IsNullOrEmpty(localDir))
				throw AppTrace.Err("Отсутсвует аргумент dir");

			var manualDir = Path.GetFullPath(Path.Combine(SevConfigHelper.GetDirectory(), "Manual"));
			localDir = Path.GetFullPath(Path.Combine(manualDir, localDir));
			// Uses the same containment check as SendFailure. The separator after the trimmed
			// Manual path stops sibling folders that share the prefix from passing.
			if (!localDir.StartsWith(Path.TrimEndingDirectorySeparator(manualDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw AppTrace.Err("Неверный путь к сообщению");

			var documentInfo = XmlSerializationHelper.DeserializeFromFile<DocumentInfo>(Path.Combine(localDir, "DocInfo.xml"));
			var contact = documentInfo.Header.Recipient.Contact.First();

			var ownerOrganization = AssociationHelper.Entity<ORGANIZ_CL_Entity>(contact.Organization.UID);
			if (ownerOrganization == null)
				throw AppTrace.Err("Отсутствует организация-получатель с идентификатором {0}", contact.Organization.UID);
			// The recipient organization's DUE identifies the owner side, and the sender contact's
			// participant supplies the other side.
			var ownerDue = ownerOrganization.DUE;

			var documentOrganization = documentInfo.Header.Sender.Contact.Organization;

			var participant = ParticipantHelper.ParticipantByUID(documentOrganization.UID);
			if (participant == null)
				throw AppTrace.Err("Отсутствует участник СЭВ с идентификатором {0}", documentOrganization.UID);
			var participantDue = participant.DUE_ORGANIZ;


			// Loaded for edit. A missing document throws before any update runs.
			var document = EntityHelper.LoadForEdit<DOC_RC_Entity>(new DOC_RC_Ref(docISN));

			if (document == null)
				throw AppTrace.Err("Отсутствует документ с идентификатором ISN#{0}", docISN);

			// The update runs before the owner department and rule are looked up, so a failure in
			// those later steps throws after the document update has already run.
			var result = DocumentMessageHelper.UpdateDocument(localDir, document.DUE_DOCGROUP, null, ownerDue, participantDue, docISN, null);

			var ownerDepartment = ClassifHelper.GetDepartmentLinkFromOrganization(ownerDue);
			if (ownerDepartment == null)
				throw AppTrace.Err("Отсутствует подразделение владельца");


			// Looks up the Report-purpose rule for this participant, document group and owner
			// department. The result may be null.
			var rule = RuleHelper.Rule(participant.Ref, document.DOCGROUP_Ref, ownerDepartment, SevRulePurpose.Report);

			var isWorkFlowAvailable = SysContext.Current.SYS_PARMS.IsOptionAvailable("CB_FUNCTIONS");
			// With the CB_FUNCTIONS option on, an update that changed nothing (state None)
			// produces no report. Without the option, an envelope is still created whenever a rule
			// exists.
			if (isWorkFlowAvailable && result.State == SevDocumentUpdateState.None)
				return result;

			// If no rule matches, no editing report is sent.
			if (rule != null)
			{
				SevHelper.CreateEnvelope(docISN, documentInfo, document, rule, participant.ISN_LCLASSIF, ownerDue);
			}

			return result;
		}
	}

	internal static class SevHelper
	{
		/// <summary>
		/// Reads the SendReportRule from the rule's SCRIPT_CONFIG and builds an Editing report
		/// about the main document. It then writes a .env envelope next to each report directory
		/// that ReportMessageHelper.CreateEditing produces, addressed to that report's recipient
		/// participant.
		/// </summary>
		internal static void CreateEnvelope(long documentISN,
			DocumentInfo documentInfo,
			DOC_RC_Entity doc,
			SEV_RULE_Entity sevRule,
			long participantIsn,
			string ownerDue)
		{
			var rule = XmlSerializationHelper.DeserializeFromXml<SendReportRule>(sevRule.SCRIPT_CONFIG);

			var subscriptions = ReportMessageHelper.BuildSubscriptionsArray(documentInfo.Subscriptions, rule.NotificationConfig);

			var editing = new Editing();

			// Single throws unless exactly one document in the list is marked MainDocument.
			editing.DocumentID = documentInfo.DocumentList.Document.Single(d => d.MainDocument).UID;
			// The text holds the registration number, the date as dd.MM.yyyy, a line-break tag,
			// and the subscriptions joined with ", ", in that order.
			editing.Text = String.Format("документ, зарегистрированный за № {0} от {1:dd.MM.yyyy}<br/>Доклады: {2}."
				, doc.FREE_NUM
				, doc.DOC_DATE
				, String.Join(", ", subscriptions));

			var editingDirectories = ReportMessageHelper.CreateEditing(documentISN, editing, participantIsn, ownerDue);

			foreach (var editingDirectory in editingDirectories)
			{
				AppTrace.Info("Обработка директории отчета '{0}'", editingDirectory);

				var reportInfo = XmlSerializationHelper.DeserializeFromFile<ReportInfo>(Path.Combine(editingDirectory, "Report.xml"));

				var participant = ParticipantHelper.ParticipantByUID(reportInfo.Header.Recipient.Contact[0].Organization.UID);

				var envelope = DocumentMessageHelper.CreateEnvelope(participant.ISN_LCLASSIF, Path.GetFileName(editingDirectory), "Отчет СЭВ");
				var envelopeFile = editingDirectory + ".env";
				XmlSerializationHelper.SerializeToFile(envelope, envelopeFile);
			}
		}

		/// <summary>
		/// Picks the sender organization from the card-index department given by cardDue. It falls
		/// back to the system owner's organization when the department link, its organization link
		/// or the linked entity is missing.
		/// </summary>
		internal static ORGANIZ_CL_Entity GetSenderOrganization(DOC_RC_Entity document, string cardDue)
		{
			AppTrace.Info("Загрузка подразделения картотеки. DUE={0}", cardDue);
			var departmentLink = ClassifHelper.GetDepartmentLinkFromDepartment(cardDue);
			if (departmentLink == null)
			{
				AppTrace.Info("Картотека не найдена");
				return GetSenderDeloOwner();
			}

			AppTrace.Info("Загрузка организации по подразделению. DEPARTMENT_DUE={0}", cardDue);
			var organizationLink = ClassifHelper.GetOrganizationLinkFromDepartment(cardDue);
			if (organizationLink == null)
			{
				AppTrace.Info("Организация не найдена");
				return GetSenderDeloOwner();
			}

			var organization = organizationLink.Entity;

			if (organization == null)
			{
				AppTrace.Info("Организация не найдена");
				return GetSenderDeloOwner();
			}

			AppTrace.Info("Отправитель - организация подразделения картотеки. DUE_ORGANIZ={0}", organizationLink.DUE);

			return organization;
		}

		/// <summary>
		/// Returns the organization of the DELO_OWNER record, or null when the owner, its
		/// organization reference or the referenced entity is missing. Callers of
		/// GetSenderOrganization can therefore receive null.
		/// </summary>
		private static ORGANIZ_CL_Entity GetSenderDeloOwner()
		{
			AppTrace.Info("Загрузка организации владельца СЭД");
			var deloOwner = new DELO_OWNER_Ref().Entity;

			if ((deloOwner == null) ||
			    (deloOwner.ORGANIZ_Ref == null))
			{
				AppTrace.Info("Не найдена организация владельца СЭД");
				return null;
			}

			var organiz = deloOwner.ORGANIZ_Ref.Entity;
			if (organiz == null)
			{
				AppTrace.Info("Не найдена организация владельца СЭД");
				return null;
			}

			AppTrace.Info("Отправитель - владелец СЭД. DUE_ORGANIZ={0}", deloOwner.ORGANIZ_Ref.DUE);

			return deloOwner.ORGANIZ_Ref.Entity;
		}
	}

	internal static class Extention
	{
		/// <summary>
		/// Copies FIO into Name and Post into the nested Official. Other fields stay unset.
		/// </summary>
		internal static OfficialPersonType Cast(this Briraria.Delo.XSD.OfficialPerson source)
		{
            return new OfficialPersonType()
            {
                Name = source.FIO,
                Official = new OfficialType()
                {
                    Post = source.Post
                }
            };
		}

		/// <summary>
		/// Turns a department into an official-person entry with only the department name filled,
		/// so missing departments can share a list with missing persons.
		/// </summary>
		internal static OfficialPersonType Cast(this Briraria.Delo.XSD.Department source)
		{
			return new OfficialPersonType()
			{
				Official = new OfficialType()
				{
					Department = source.Name
				}
			};
		}
		
		/// <summary>
		/// Copies only the full and short names.
		/// </summary>
		internal static TaskOrganizationType Cast(this Briraria.Delo.XSD.Organization source)
		{
			var result = new TaskOrganizationType();
			result.FullName = source.FullName;
			result.ShortName = source.ShortName;

			return result;
		}

		/// <summary>
		/// Applies func to source and returns the result, so computed values can be written inline
		/// in object initializers.
		/// </summary>
		internal static TResult Func<T, TResult>(this T source, Func<T, TResult> func)
		{
			return func(source);
		}
	}
}
