/*
 * Builds the XML passport for an exported project document around a new DocumentInfo that an
 * ExportBuilder populates. BuildHeader fills the message metadata. It takes recipients from the
 * project's visas/signs that the claim names. RemoveExtraInfo prunes the following, according to
 * what the claim and its configuration leave out: links, linked documents, files, approvals,
 * writers, control data and address data. CreateRequiredUID fills in missing identifiers in
 * ascending LID order, and CreateExpansion lets registered extensions add their own data. All of
 * these methods change the same Passport, partly through the lists cached by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.Extensions;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Extensions;
using XsdDoc = Briraria.Delo.XSD;
using XsdRule = Briraria.Delo.Sev.XSD.Rule;

namespace Briraria.Delo.Sev.Service
{
    internal class PrjInfoBuilder : PassportBuilder<XsdDoc.DocumentInfo>
    {
        internal PrjInfoBuilder(ORGANIZ_CL_Ref senderRef)
        {
            Passport = new XsdDoc.DocumentInfo();

            ExportBuilder = new ExportBuilder(Passport, "DocInfo.xml", 8);
            ExportBuilder.OwnerOrganiz = senderRef.Entity;
            ExportBuilder.CheckLinkedOrganiz = true;
            ExportBuilder.AccessibleToWho = null; // null - ничего не ограничиваем
            ExportBuilder.FilterAR = true; // в сев выгружается файл с расширением маркера.

            // These members alias the passport's own objects, so removals made through
            // DocumentList later in this class change the passport itself.
            Header = Passport.Header;
            DocumentList = Passport.DocumentList.Document;
            TaskList = Passport.TaskList.Task;
        }

        /// <summary>
        /// Создает заголовок передаваемого сообщения.
        /// </summary>
        internal void BuildHeader(String messageID, PRJ_RC_Entity prjRc, ProjectClaim claim)
        {
            Passport.Header.MessageID = messageID;
            Passport.Header.Version = "1.0";
            Passport.Header.Time = DateTime.Now;
            Passport.Header.MessageType = XsdDoc.DocumentMessageType.Request;
            // A fresh 32-hex-digit GUID without hyphens is generated on every call, so calling
            // BuildHeader twice gives the passport a different ReturnID.
            Passport.Header.ReturnID = Guid.NewGuid().ToString("N");
            Passport.Header.ResourceID = 0;
            Passport.Header.Sender = CreateSender();
            // The inner join keeps only the project's visas/signs whose ISN the claim lists. For
            // example, project entries 10, 11 and 12 with claim entries 11 and 13 yield only 11.
            var recipients = prjRc.PRJ_VISA_SIGN_List.Join(claim.VisaSignList, prjVS =>
                prjVS.ISN_PRJ_VISA_SIGN, claimVS => claimVS.ISN_PRJ_VISA_SIGN, (prjVS, claimVS) => prjVS);
            Passport.Header.Recipient = CreateRecipient(recipients);
            if (!Passport.Header.Recipient.Contact.Any())
            {
                throw AppTrace.Err("Не найден ни один визирующий/подписант. ISN ожидавшихся визирующих/подписантов: {0}",
                                   string.Join(",", claim.VisaSignList.Select(vs=>"ISN#"+vs.ISN_PRJ_VISA_SIGN).ToArray()));
            }
            // Only the first contact's organization is checked for a UID. The other recipients are
            // not checked.
            if (String.IsNullOrEmpty(Passport.Header.Recipient.Contact[0].Organization.UID))
            {
                throw AppTrace.Err("Организация-адресат не имеет уникального идентификатора в системе СЭВ.");
            }
        }

        /// <summary>
        /// Создать получателя
        /// </summary>
        /// <param name="recipients">Визы/подписи</param>
        /// <returns></returns>
        private XsdDoc.Recipient CreateRecipient(IEnumerable<PRJ_VISA_SIGN_Entity> recipients)
        {
            // Each selected visa/sign becomes one contact built from its person's organization and
            // contact, so two visas by one person give two contacts.
            return new XsdDoc.Recipient()
            {
                Contact = recipients.Select(vs =>
                    ExportBuilder.CreateContact(vs.PERSON_Ref.Entity.ORGANIZ_Ref,
                        vs.PERSON_Ref.Entity.CONTACT_Ref)).ToList()
            };
        }

        #region Удаление лишней данные в паспорте согласно настройкам

        /// <summary>
        /// Удаляет лишние данные из паспорта согласно настройкам.
        /// </summary>
        internal void RemoveExtraInfo(PRJ_RC_Entity project, ProjectClaim claim)
        {
            // Single throws unless exactly one document is flagged as the main one.
            XsdDoc.Document mainDoc = DocumentList.Single(d => d.MainDocument);

            // Selects the links the claim does not list; those links and their linked documents
            // are removed below.
            Func<XsdDoc.Link, bool> absentLinkSelector = link =>
                claim.RefLinkList.FirstOrDefault(rl => rl.ISN_REF_LINK.ToString() == link.LID) == null;

            // The absent links are copied into a list first, because removing from mainDoc.Link
            // while still enumerating the Where query would throw.
            List<XsdDoc.Link> absentLinks = mainDoc.Link.Where(absentLinkSelector).ToList();

            foreach (XsdDoc.Link link in absentLinks)
            {
                mainDoc.Link.Remove(link);
                // Every document whose DocumentID matches the dropped link is removed from the
                // passport, not just the first such document.
                DocumentList.RemoveAll(doc => doc.DocumentID == link.DocumentID);
            }

            if (!claim.Config.Project.Access.Include)
                mainDoc.Access = null;

            if (!claim.Config.Project.Rubric.Include)
                mainDoc.Rubric.Clear();

            if (!claim.Config.Project.Addressee.Include)
                mainDoc.Addressee.Clear();

            if (!claim.Config.Project.AdditionalField.Include)
                mainDoc.AdditionalField.Clear();

            // With None every writer is dropped. With First only the leading writer stays. Any
            // other setting keeps the whole list.
            if (claim.Config.Project.Executor.Include == XsdRule.ProjectExecutorInclude.None)
            {
                mainDoc.Writer.Clear();
            }
            else if (claim.Config.Project.Executor.Include == XsdRule.ProjectExecutorInclude.First)
            {
                // Take(1) on an empty writer list simply leaves it empty.
                mainDoc.Writer = mainDoc.Writer.Take(1).ToList();
            }

            //Выгружаем файлы, присоединенные к проекту. Файлы должны быть указаны в claim
            foreach (List<XsdDoc.DeloFile> files in DocumentList.Select(d => d.File))
            {
                // удаляем не указанные в претензии файлы
                files.RemoveAll(file => claim.RefFileList.FirstOrDefault(fileRef => fileRef.ISN_REF_FILE.ToString() == file.LID) == null);
                //info.ModificationTime не используется, т.к. информация не описана в схеме.
                files.ForEach(f=>f.ModificationTime = null);
            }

            // визы/подписи в документе
            foreach (List<XsdDoc.Approval> approvals in DocumentList.Select(d => d.Approval))
            {
                // Approvals are filtered against CompleteVisaSignList, while the recipients in
                // BuildHeader come from VisaSignList.
                approvals.RemoveAll(approval => claim.CompleteVisaSignList
                                                     .FirstOrDefault(vs => vs.ISN_PRJ_VISA_SIGN.ToString() == approval.LID) == null);
                XsdRule.SendProjectOptions sendProjectOptions = claim.Config.Project;

                foreach (XsdDoc.Approval a in approvals)
                {
                    // Sign approvals follow the Sign settings, and every other kind follows the
                    // Visa settings.
                    bool addApprovalInfo = a.Kind == XsdDoc.ApprovalKind.Sign
                                               ? sendProjectOptions.Sign.Content.Include
                                               : sendProjectOptions.Visa.Content.Include;
                    if (!addApprovalInfo)
                    {
                        a.SignDate = null;
                        a.MainInfo = null;
                        a.AddInfo = null;
                        a.ParentContact = null;
                    }

                    // Approval attachments get the same rule as document files: only files listed
                    // in RefFileList survive, and their ModificationTime is cleared.
                    a.File.RemoveAll(f => claim.RefFileList.FirstOrDefault(fileRef => fileRef.ISN_REF_FILE.ToString() == f.LID) == null);
                    a.File.ForEach(f => f.ModificationTime = null);

                    // если не выгружаем всё описание визы/подписи, то выгружаем только одну визу/подпись,
                    // чтобы система назначения правильно сделала проверку и не создала подписанта и визирующего.
                    bool singleApprovalOnly = a.Kind == XsdDoc.ApprovalKind.Sign
                                              ? sendProjectOptions.Sign.Include != XsdRule.SignInclude.All
                                              : sendProjectOptions.Visa.Include != XsdRule.VisaInclude.All;
                    // ParentContact is cleared here even when the content settings kept it,
                    // whenever the matching visa or sign setting is anything other than All.
                    if (singleApprovalOnly)
                    {
                        a.ParentContact = null;
                    }
                }
            }

            // None drops control data, and Direction replaces it with a computed deadline. Any
            // other setting leaves the existing Control untouched.
            if (claim.Config.Project.Term.Include == XsdRule.TermInclude.None)
            {
                mainDoc.Control = null;
            }
            else if (claim.Config.Project.Term.Include == XsdRule.TermInclude.Direction)
            {
                // For Direction the deadline is the latest TERM_DATE among the claimed
                // visas/signs; Max throws if none match.
                mainDoc.Control = new XsdDoc.DocumentControl
                {
                    State = XsdDoc.ControlState.Execution,
                    Deadline = project.PRJ_VISA_SIGN_List.Where(pvs=>claim.VisaSignList.Exists(vs=>vs.ISN_PRJ_VISA_SIGN==pvs.ISN_PRJ_VISA_SIGN))
                                                          .Max(vs => vs.TERM_DATE)
                };
            }

            RemoveAddress(claim.Config.Contact.Address.Include, claim.Config.Contact.Address.Region.Include);

            // BatchLID is cleared on every remaining document, the main one included.
            DocumentList.ForEach(d => d.BatchLID = null);
        }

        #endregion

        /// <summary>
        /// Создает недостающие идентификаторы
        /// </summary>
        internal override void CreateRequiredUID()
        {
            // Documents, files and approvals are visited in numeric LID order, so identifiers are
            // created in a stable ascending sequence. long.Parse throws if any LID is not numeric.
            foreach (XsdDoc.Document doc in DocumentList.OrderBy(d => long.Parse(d.LID)))
            {
                if (doc.Type == XsdDoc.DocumentType.Project)
                {
                    // A project's UID is keyed by its ISN_PRJ_BATCH, not its own LID, while its
                    // VersionUID is keyed by the LID. Values that are already present are kept.
                    if (doc.UID == null) doc.UID = GetOrCreatePrjBatchUID(new PRJ_RC_Ref(long.Parse(doc.LID)).Entity.ISN_PRJ_BATCH.ToString());
                    if (doc.VersionUID == null) doc.VersionUID = GetOrCreateDocUID<PRJ_RC_Entity>(doc.LID);
                }
                else
                {
                    if (doc.UID == null) doc.UID = GetOrCreateDocUID<DOC_RC_Entity>(doc.LID);
                }

                foreach (XsdDoc.DeloFile file in doc.File.OrderBy(file => long.Parse(file.LID)))
                {
                    if (file.UID == null) file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
                    // The eTag is looked up under the separate key "REF_FILE.ETAG" with the same
                    // LID, so it is kept apart from the file's own UID.
                    if (file.eTag == null) file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
                }

                foreach (XsdDoc.Approval approval in doc.Approval.OrderBy(a => long.Parse(a.LID)))
                {
                    if (approval.UID == null) approval.UID = GetOrCreateUID<PRJ_VISA_SIGN_Entity>(approval.LID);

                    foreach (XsdDoc.DeloFile file in approval.File.OrderBy(file => long.Parse(file.LID)))
                    {
                        if (file.UID == null) file.UID = GetOrCreateUID<REF_FILE_Entity>(file.LID);
                        if (file.eTag == null) file.eTag = GetOrCreateUID("REF_FILE.ETAG", file.LID);
                    }
                }
            }
        }

        #region Создать докучный хлам
        /// <summary>
        /// Создание Expansion-элемента
        /// </summary>
        public void CreateExpansion()
        {
            // Each registered extension receives the same passport and project. With no extensions
            // registered nothing is added.
            var expansionExtensions = ExtensionManager.Instance.Get<IExpansionExtension>();
            foreach (var extension in expansionExtensions)
            {
                       // The main document is searched once per extension. When there is none, or
                       // its project cannot be loaded, that extension is skipped.
                       var doc = Passport.DocumentList.Document.FirstOrDefault(d => d.MainDocument);
                if (doc != null)
                {
                    // The main document's DocumentID is read as the project's ISN.
                    var project = new PRJ_RC_Ref(Convert.ToInt64(doc.DocumentID)).Entity;
                    if (project != null)
                    {
                        extension.FillPassport(Passport, project);
                    }
                }
            }
        }

        #endregion
    }
}
