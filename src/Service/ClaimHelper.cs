/*
 * Builds outgoing exchange claims for a document card or a project card, and saves document claims
 * to disk. For documents, send rows that are unsent and not yet in a registry are joined to
 * exchange participants by organization and grouped into one claim per participant. Each group
 * with a SendDocument rule gets that rule's deserialized config, and FillClaim then adds
 * attachments, links, tasks and task files as the config asks. For projects, pending visa and
 * signature entries are grouped the same way, and the SendProject rule is optional. SendClaim
 * copies confidential files, marks the send rows, writes one .claim file per claim and commits
 * everything in one transaction.
 */
namespace Briraria.Delo.Sev.Service
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;
  using Briraria.Delo.Common;
  using Briraria.Delo.Sev.XSD.Rule;
  using Briraria.Delo96.Api;
  using Briraria.Delo96.Api.Entities;
  using Briraria.Delo96.Api.Entities.Helpers;
  using Briraria.Delo96.Api.Sev;

  /// <summary>
  /// Stateless apart from the cached IOD list; every method is static and works on the helper
  /// passed in.
  /// </summary>
  public class ClaimHelper
  {
    /// <summary>
    /// Ссылка на системный основной список ИОД.
    /// </summary>
    private static USER_LISTS_Entity _iodList;

    /// <summary>
    /// Формирование представления претензий - вложений.
    /// </summary>
    public static List<ClaimViewModel> GetClaimList(DOC_RC_Helper helper)
    {
      // Every send row of the card is a candidate; the private overload applies the remaining
      // filters.
      var claimList = GetClaimList(helper, helper.DocRc.REF_SEND_List);
      FillClaim(helper, claimList);
      return claimList;
    }

    public static List<ClaimViewModel> GetClaimList(DOC_RC_Helper helper, IEnumerable<long> addresseeFilter)
    {
      // Only send rows whose ISN_REF_SEND appears in the filter are kept. A null filter becomes an
      // empty array, so it yields no rows and an empty claim list, unlike the project overload,
      // where null means all entries.
      var details = from rs in helper.DocRc.REF_SEND_List
                    join af in addresseeFilter ?? new long[0] on rs.ISN_REF_SEND equals af
                    select rs;
      var claimList = GetClaimList(helper, details);
      FillClaim(helper, claimList);
      return claimList;
    }

    private static List<ClaimViewModel> GetClaimList(DOC_RC_Helper helper, IEnumerable<REF_SEND_Entity> refSendList)
    {
      var claimList = new List<ClaimViewModel>();
      // The sender is the organization linked to the department of the current card; without that
      // department no claim can be built, so the list is empty.
      var deprt = ClassifHelper.GetDepartmentLinkFromDepartment(helper.ViewContext.CURRENT_CARD);
      if (deprt == null)
      {
        return claimList;
      }

      var q = new Query<USER_CERT_PROFILE_Entity>();
      q.SetCriterion(u => u.ISN_USER, UserContext.Current.USER_CL.ISN_LCLASSIF);

      var ids = EntityHelper.Search<USER_CERT_PROFILE_Entity>(q).OrderBy(c => c.ISN_CERT_PROFILE).Select(c => c.ID_CERTIFICATE);

      // Every claim built in this call shares this sender, delivery setting and IOD organization
      // list.
      var sender = deprt.LINK_ORGANIZ_Ref.Entity;
      var allowDelivery = UserContext.Current.USER_CL.Parms.SEV_ALLOW_DELIVERY;
      var sevIsnDelivery = SysContext.Current.SYS_PARMS.SystemParms.SEV_ISN_DELIVERY;
      var organzIOD = GetIODOrganizations();
      // A row qualifies only with an organization, ISN_REESTR still 0 and no send date. When the
      // user may choose delivery, the row's delivery must also be the system SEV delivery or
      // unset. SendClaim sets ISN_REESTR to -3, so rows already sent drop out here. The join keeps
      // only organizations that are exchange participants, and grouping by participant gives one
      // claim per recipient organization.
      var groupedItems =
        from refsend in refSendList
        where refsend.DUE_ORGANIZ != null && refsend.ISN_REESTR == 0
             && !refsend.SEND_DATE.HasValue && (allowDelivery ? (refsend.ISN_DELIVERY == sevIsnDelivery || !refsend.ISN_DELIVERY.HasValue) : true)
        join part in ParticipantHelper.Participants() on refsend.DUE_ORGANIZ equals part.DUE_ORGANIZ
        select new
        {
          RefSend = refsend,
          Part = part
        }
        into a
        group a by a.Part;

      foreach (var groupedItem in groupedItems)
      {
        // The rule is chosen per participant, document group and sender department for the
        // SendDocument service type; a participant without a rule gets no claim at all.
        var rule = RuleHelper.Rule((SEV_PARTICIPANT_Ref)groupedItem.Key.Ref, helper.DocRc.DOCGROUP_Ref, deprt, (long)SevOutService.ServiceType.SendDocument);
        if (rule == null)
        {
          continue;
        }

        var ruleConfig = XmlSerializationHelper.DeserializeFromXml<SendDocumentRule>(rule.SCRIPT_CONFIG);
        // CheckIOD and IsIOD together decide in SendClaim whether confidential files are copied
        // for this claim: they are copied only when the option is on and the recipient is not in
        // the IOD list.
        var isIOD = SysContext.Current.SYS_PARMS.IsOptionAvailable("CB_FUNCTIONS");
        var item = new ClaimViewModel
        {
          CheckIOD = isIOD,
          IsIOD = organzIOD.Any(org => org.DUE == groupedItem.Key.DUE_ORGANIZ),
          Config = ruleConfig.ScriptConfig,
          Subscriptions = ruleConfig.Subscriptions,
          Sender = sender,
          RecipientCertificateID = groupedItem.Key.ORGANIZ_Ref.Entity.SpecContact.ID_CERTIFICATE
        };
        // All send rows of the group become the claim's recipients; RegisterTasks and SendClaim
        // match against them later.
        item.Recipients.AddRange(groupedItem.Select(i => i.RefSend));
        claimList.Add(item);
      }

      return claimList;
    }

    /// <summary>
    /// Заполнение содержимого по выбранному шаблону авторассылки для каждой претензии.
    /// </summary>
    private static void FillClaim(DOC_RC_Helper helper, List<ClaimViewModel> claimList)
    {
      // Order matters: RegisterTaskAttachments reads claim.Tasks, so it must run after
      // RegisterTasks. Document attachments come before task attachments in claim.Attachments.
      claimList.ForEach(claim =>
      {
        // подготовка вложенных файлов
        RegisterAttachments(claim, helper);

        // подготавливам связи
        RegisterLink(claim, helper);

        // подготовка задание
        RegisterTasks(claim, helper);

        // подготавливам вложенные файлы задание
        RegisterTaskAttachments(claim, helper);
      });
    }

    /// <summary>
    /// Регистрация списка задание.
    /// </summary>
    public static void RegisterTasks(ClaimViewModel claim, DOC_RC_Helper helper)
    {
      // Tasks is cleared first, so calling this public method again rebuilds the list instead of
      // appending duplicates.
      claim.Tasks.Clear();
      var itemInclude = claim.Config.Document.Item.Include;
      var resolutionInclude = claim.Config.Document.Resolution.Include;

      if (itemInclude == ItemInclude.None && resolutionInclude == ResolutionInclude.None)
      {
        return;
      }

      // With UserGrantedOnly, the tree returns only tasks the user is granted; otherwise it uses
      // the default filter.
      var allTaskList = helper.ResolutionTreeHelper.GetItems(ResolutionKind.More,
        claim.Config.Document.UserGrantedOnly ? ResolutionFilter.UserGranted : ResolutionFilter.Default, null).ToArray();
      // A task belongs to the recipients when some recipient's organization equals the author's
      // organization (checked only when the task has a DUE) or the organization of any reply
      // person.
      var filteredTaskList = new List<RESOLUTION_Entity>(allTaskList.Where(t => claim.Recipients.Any(rs => (!string.IsNullOrEmpty(t.DUE) && t.AUTHOR_Ref.Entity.DUE_ORGANIZ == rs.DUE_ORGANIZ) || t.REPLY_List.Any(r => r.PERSON_Ref.Entity.DUE_ORGANIZ == rs.DUE_ORGANIZ))));

      var itemList = new List<RESOLUTION_Entity>(filteredTaskList.Where(t => t.IsItem));
      var recipientResolutions = new List<RESOLUTION_Entity>(filteredTaskList.Where(t => t.IsResolution));

      // All takes every item from the tree; Extraction takes only items tied to the recipients;
      // None adds nothing.
      switch (itemInclude)
      {
        case ItemInclude.All:
          claim.Tasks.AddRange(allTaskList.Where(t => t.IsItem));
          break;
        case ItemInclude.Extraction:
          claim.Tasks.AddRange(itemList);
          break;
      }

      switch (resolutionInclude)
      {
        case ResolutionInclude.All:
          // All includes every non-confidential resolution plus confidential ones that belong to
          // the recipients. For example, a confidential resolution authored in another
          // organization is left out.
          claim.Tasks.AddRange(allTaskList.Where(r => r.IsResolution && (r.CONFIDENTIONAL == 0 || recipientResolutions.Contains(r))));
          break;
        case ResolutionInclude.Extraction:
        case ResolutionInclude.ExtractionWithParent:
          claim.Tasks.AddRange(recipientResolutions);
          break;
      }

      // Parents are added for All and ExtractionWithParent. Each non-confidential task not yet
      // included is added when some included task is its descendant. For example, if child C is
      // included and its non-confidential parent P is not, P is added.
      if (resolutionInclude == ResolutionInclude.All || resolutionInclude == ResolutionInclude.ExtractionWithParent)
      {
        // ToList fixes the candidate set before the loop starts adding to claim.Tasks.
        var notConfidencialTaskList = allTaskList.Where(t => t.CONFIDENTIONAL == 0).Except(claim.Tasks).ToList();
        foreach (var parentTask in notConfidencialTaskList)
        {
          if (claim.Tasks.Exists(childTask => helper.ResolutionTreeHelper.IsDescendant(childTask, parentTask)))
          {
            claim.Tasks.Add(parentTask);
          }
        }
      }
    }

    /// <summary>
    /// Регистрация связей.
    /// </summary>
    private static void RegisterLink(ClaimViewModel claim, DOC_RC_Helper helper)
    {
      // Links are independent of tasks and attachments; None leaves claim.Links untouched.
      var linkInclude = claim.Config.Document.Link.Include;
      if (linkInclude == LinkInclude.None)
      {
        return;
      }

      // Only links whose linked document kind sorts below SHABLON are candidates.
      var allLinkList = helper.DocRc.REF_LINK_List.Where(l => l.KIND_LINKED_DOC < KIND_DOC.SHABLON);
      switch (linkInclude)
      {
        case LinkInclude.All:
          claim.Links.AddRange(allLinkList);
          break;
        case LinkInclude.List:
          // LinkTypeList holds link type IDs separated by '|'; for example, "3|7" keeps links with
          // ISN_CLLINK 3 or 7. A non-numeric or empty entry makes long.Parse throw when the join
          // is enumerated, and a repeated ID adds the matching link once per repetition.
          var linkTypeIdList = claim.Config.Document.Link.LinkTypeList.Split('|').Select(linkTypeID => long.Parse(linkTypeID));
          claim.Links.AddRange(allLinkList.Join(linkTypeIdList, refLink => refLink.ISN_CLLINK, linkTypeID => linkTypeID, (refLink, linkTypeID) => refLink));
          break;
      }
    }

    /// <summary>
    /// Регистрация вложения.
    /// </summary>
    private static void RegisterAttachments(ClaimViewModel claim, DOC_RC_Helper helper)
    {
      // With File.Include off, the document's own files are skipped; task files are governed
      // separately by Config.Task.File.
      var fileOptions = claim.Config.Document.File;
      if (!fileOptions.Include)
      {
        return;
      }

      var userGrantedOnly = claim.Config.Document.UserGrantedOnly;
      var filterByAccess = false;
      IEnumerable<long> accessList = new long[] { };
      var extFilter = new FileExtFilter(fileOptions.Extensions);
      if (!string.IsNullOrEmpty(fileOptions.AccessList))
      {
        filterByAccess = true;
        // AccessList holds allowed security levels separated by '|'. When present, files without a
        // SECURLEVEL are excluded, and a non-numeric entry makes Convert.ToInt64 throw during
        // filtering.
        accessList = fileOptions.AccessList.Split('|').Select(a => Convert.ToInt64(a));
      }

      // MaxLength is in kilobytes, and 0 or null means no limit. For example, with 500 a file of
      // 512000 bytes (500 KB) passes and one of 513024 bytes (501 KB) does not. When a limit is
      // set, files of unknown size are excluded.
      var maxLength = fileOptions.MaxLength.GetValueOrDefault();

      // A file must pass every filter: readable by the user when required, size, security level,
      // extension, and SEND_ENABLED equal to 1 or unset.
      claim.Attachments.AddRange(helper.DocRc.REF_FILE_List.Where(f =>
          (userGrantedOnly ? helper.Filter_UserCanReadFile(f,null) : true)
          && (maxLength == 0 || (f.FILESIZE.HasValue && Decimal.Divide(f.FILESIZE.Value, 1024) <= maxLength))
          && (filterByAccess ? f.SECURLEVEL.HasValue && accessList.Contains(f.SECURLEVEL.Value) : true)
          && extFilter.IsValidExt(f.NAME) && (f.SEND_ENABLED.HasValue ? f.SEND_ENABLED == 1 : true))
        .Select(f => new ClaimAttachmentViewModel
        {
          Confidential = f.SECURITY_CL_Ref?.Entity?.CONFIDENTIONAL == 1,
          FileId = f.ISN_REF_FILE,
          DisplayName = f.NAME,
          DisplayDescription = f.DESCRIPTION,
          Filesize = f.FILESIZE.GetValueOrDefault(),
          CanView = helper.CanViewFile((REF_FILE_Ref)f.Ref)
        }));
    }

    /// <summary>
    /// Регистрация вложения претензий по заданиям.
    /// </summary>
    private static void RegisterTaskAttachments(ClaimViewModel claim, DOC_RC_Helper helper)
    {
      // Task.File.Include switches task files on, but the extensions and size limit come from
      // Task.FileOptions, while the user-granted switch is taken from the document options.
      var taskIncludeFileOption = claim.Config.Task.File;
      var sendProjectFileOptions = claim.Config.Task.FileOptions;
      if (!taskIncludeFileOption.Include)
      {
        return;
      }

      var userGrantedOnly = claim.Config.Document.UserGrantedOnly;
      var extFilter = new FileExtFilter(sendProjectFileOptions.Extensions);
      var maxLength = sendProjectFileOptions.MaxLength.GetValueOrDefault();

      // Files are collected per included task and appended after the document files. DocID,
      // IsResFile and IsPointFile record which task kind each file came from. When the
      // user-granted switch is off, hard-copy resolution files are excluded instead of checking
      // view rights.
      claim.Tasks.ForEach(task =>
        claim.Attachments.AddRange(task.REF_FILE_List.Where(f =>
          (userGrantedOnly ? helper.CreateResolutionHelper(task).CanViewFile((REF_FILE_Ref)f.Ref) : !f.IsResHardCopy)
          && (maxLength == 0 || (f.FILESIZE.HasValue && Decimal.Divide(f.FILESIZE.Value, 1024) <= maxLength))
          && (!f.SEND_ENABLED.HasValue || f.SEND_ENABLED == 1)
          && extFilter.IsValidExt(f.NAME))
        .Select(f => new ClaimAttachmentViewModel
        {
          Confidential = f.SECURITY_CL_Ref?.Entity?.CONFIDENTIONAL == 1,
          FileId = f.ISN_REF_FILE,
          DisplayName = f.NAME,
          DisplayDescription = f.DESCRIPTION,
          Filesize = f.FILESIZE.GetValueOrDefault(),
          CanView = helper.CreateResolutionHelper(task).CanViewFile((REF_FILE_Ref)f.Ref),
          DocID = f.ISN_REF_DOC,
          IsResFile = task.IsResolution,
          IsPointFile = task.IsItem
        })));
    }

    /// <summary>
    /// Получение списка вышестоящих резолюций.
    /// </summary>
    private static IEnumerable<RESOLUTION_Entity> GetParentResolutionList(IEnumerable<RESOLUTION_Entity> tasks, RESOLUTION_Entity resolution)
    {
      // Walks upward through ISN_PARENT_RESOLUTION, looking each parent up in tasks. It yields
      // only non-confidential ancestors but keeps climbing past confidential ones, and it stops
      // when a parent is not in tasks or has no parent. The iterator is lazy, so nothing runs
      // until it is enumerated.
      var current = resolution;
      while (current.ISN_PARENT_RESOLUTION.HasValue)
      {
        var parentResolution = tasks.FirstOrDefault(t => current.ISN_PARENT_RESOLUTION.Value == t.ISN_RESOLUTION);
        if (parentResolution == null)
        {
          yield break;
        }

        if (parentResolution.CONFIDENTIONAL == 0)
        {
          yield return parentResolution;
        }

        current = parentResolution;
      }
    }

    /// <summary>
    /// Сохранение файлов претензий.
    /// </summary>
    public static void SendClaim(IEnumerable<ClaimViewModel> claimList, DOC_RC_Helper helper)
    {
      // File copying and send-row updates share one database transaction; any exception rolls it
      // back and is rethrown.
      var head = WorkContext.Current.Head;
      head.BeginDbTran();

      try
      {
        var isnDelivery = SysContext.Current.SYS_PARMS.SystemParms.SEV_ISN_DELIVERY;
        string directory = SevConfigHelper.GetDirectory();
        if (string.IsNullOrEmpty(directory))
        {
          throw AppTrace.Err("Не заполнен системный параметр \"Директория СЭВ\".");
        }

        if (!System.IO.Directory.Exists(directory))
        {
          throw AppTrace.Err("Не найдена директория \"{0}\".", directory);
        }

        // Each call writes into its own new GUID folder under Claims, so repeated sends never
        // overwrite each other's files.
        var claimsDirectory = System.IO.Path.Combine(directory, "Claims", Guid.NewGuid().ToString());
        if (!System.IO.Directory.Exists(claimsDirectory))
        {
          System.IO.Directory.CreateDirectory(claimsDirectory);
        }

        // Only claims that check IOD and whose recipient is outside the IOD list contribute files.
        // Only confidential attachments with a Path are taken, and they are grouped by FileId, so
        // a file shared by several such claims is copied once.
        IEnumerable<IGrouping<long, ClaimAttachmentViewModel>> confAttachments = claimList
          .Where(c => c.CheckIOD && !c.IsIOD)
          .SelectMany(c => c.Attachments)
          .Where(a => a.Confidential && !string.IsNullOrWhiteSpace(a.Path))
          .GroupBy(a => a.FileId);

        foreach (IGrouping<long, ClaimAttachmentViewModel> fileAttachment in confAttachments
          .Where(a => a.Any()))
        {
          var filePath = System.IO.Path.Combine(claimsDirectory, Guid.NewGuid().ToString());
          var sourcePath = fileAttachment.First().Path;
          // The source is read through the file storage factory, and CreateNew under a fresh GUID
          // name writes a new copy in the claims folder.
          using (var srcStream = FdulzHelper.Factory().PopFile(sourcePath, false))
          {
            using (var destinationStream = System.IO.File.Open(filePath, System.IO.FileMode.CreateNew))
            {
              srcStream.CopyTo(destinationStream);
            }
          }

          // Every descriptor of the same file is pointed at the single copy, so the serialized
          // claims reference the new path.
          foreach (var attDescriptor in fileAttachment)
          {
            attDescriptor.Path = filePath;
          }
        }

        foreach (ClaimViewModel claim in claimList)
        {
          // The recipients are matched back to the card's own send rows by ISN_REF_SEND, so the
          // entities saved with the card are the ones changed.
          IEnumerable<REF_SEND_Entity> refSends = helper.DocRc.REF_SEND_List.Where(rs => claim.Recipients.Any(r => r.ISN_REF_SEND == rs.ISN_REF_SEND));
          foreach (REF_SEND_Entity refSend in refSends)
          {
            // Setting ISN_REESTR to -3 removes these rows from later GetClaimList results, which
            // require 0, and the delivery is forced to the system SEV delivery.
            refSend.ISN_REESTR = -3L;
            refSend.ISN_DELIVERY = isnDelivery;
          }

          // сериализуем претензию в FXML
          var fileName = Guid.NewGuid().ToString();
          // Each claim is serialized after the copy loop, so its attachment paths already point
          // into this folder.
          var claimXMLPath = System.IO.Path.Combine(claimsDirectory, fileName + ".claim");
          System.IO.File.WriteAllText(claimXMLPath, claim.ToXML());
        }

        // The card changes are saved and committed only after every file is written, so a file
        // error leaves the send rows unchanged.
        helper.Changes.Put(helper.DocRc);
        helper.Changes.Save();
        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }
    }

    /// <summary>
    /// Формирование представления претензий - вложений по визированию.
    /// </summary>
    private static List<ProjectClaimViewModel> GetClaimList(PRJ_RC_Helper helper, IEnumerable<PRJ_VISA_SIGN_Entity> visaSignList)
    {
      var claimList = new List<ProjectClaimViewModel>();

      // The sender department comes from the first executor allowed to manage approval; without
      // one the list is empty.
      var deprt = helper.PrjRc.PRJ_EXEC_List.Where(e => e.CAN_MANAGE_APPROVAL == 1).Select(e => ClassifHelper.GetDepartmentLinkFromDepartment(e.DUE_PERSON)).FirstOrDefault();
      var organzIOD = GetIODOrganizations();
      if (deprt == null)
      {
        return claimList;
      }

      // A visa or signature entry qualifies when it has been received, has no reply date and no
      // PRJ_VISA_SIGN.RETURN_ID association. It is joined to participants through the signer's
      // organization and grouped one claim per participant. ToList evaluates the query once.
      var groupedItems = (
        from vs in visaSignList
        where vs.RECEIVE_DATE.HasValue && !vs.REP_DATE.HasValue
          && AssociationHelper.Load("PRJ_VISA_SIGN.RETURN_ID", vs.ISN_PRJ_VISA_SIGN) == null
        join p in ParticipantHelper.Participants() on vs.PERSON_Ref.Entity.DUE_ORGANIZ equals p.DUE_ORGANIZ
        select new { VisaSign = vs, Participant = p } into joinItem
        group joinItem by joinItem.Participant).ToList();

      foreach (var participantList in groupedItems)
      {
        var docGroupName = helper.PrjRc.DOCGROUP_Ref.Entity.CLASSIF_NAME;
        var isIOD = SysContext.Current.SYS_PARMS.IsOptionAvailable("CB_FUNCTIONS");
        // The subject has the form "№ {FREE_NUM} от {short date} {document group name} версия
        // {version}".
        var item = new ProjectClaimViewModel
        {
          CheckIOD = isIOD,
          IsIOD = organzIOD.Any(org => org.DUE == participantList.Key.DUE_ORGANIZ),
          Sender = deprt.LINK_ORGANIZ_Ref.Entity,
          Subject = string.Format("№ {0} от {1:d} {2} версия {3}", helper.PrjRc.FREE_NUM, helper.PrjRc.PRJ_DATE, docGroupName, helper.PrjRc.PRJ_VERSION)
        };
        // Unlike document claims, the claim is added even without a rule. Config then stays null,
        // and every Register method below returns early for it.
        item.Recipients.AddRange(participantList.Select(i => i.VisaSign));
        claimList.Add(item);
        var rule = RuleHelper.Rule((SEV_PARTICIPANT_Ref)participantList.Key.Ref, helper.PrjRc.DOCGROUP_Ref, deprt, (long)SevOutService.ServiceType.SendProject);
        if (rule != null)
        {
          var scenarioConfig = XmlSerializationHelper.DeserializeFromXml<SendProjectRule>(rule.SCRIPT_CONFIG);
          item.Config = scenarioConfig.ScriptConfig;
          item.Subscriptions = scenarioConfig.Subscriptions;
        }
      }

      FillClaim(helper, claimList);
      return claimList;
    }

    /// <summary>
    /// Формирование представления претензий - вложений по визированию.
    /// </summary>
    public static List<ProjectClaimViewModel> GetClaimList(PRJ_RC_Helper helper)
    {
      return GetClaimList(helper, helper.PrjRc.PRJ_VISA_SIGN_List);
    }

    /// <summary>
    /// Формирование представления претензий - вложений по визированию.
    /// </summary>
    public static List<ProjectClaimViewModel> GetClaimList(PRJ_RC_Helper helper, IEnumerable<long> recipientFilter)
    {
      IEnumerable<PRJ_VISA_SIGN_Entity> visaSignList = helper.PrjRc.PRJ_VISA_SIGN_List;
      // A null or empty filter keeps every visa entry; otherwise only entries whose
      // ISN_PRJ_VISA_SIGN is listed are passed on.
      if (recipientFilter != null && recipientFilter.Any())
      {
        visaSignList = helper.PrjRc.PRJ_VISA_SIGN_List.Where(vs => recipientFilter.Contains(vs.ISN_PRJ_VISA_SIGN));
      }

      return GetClaimList(helper, visaSignList);
    }

    /// <summary>
    /// Заполнение содержимого по выбранному шаблону авторассылки для каждой претензии.
    /// </summary>
    private static void FillClaim(PRJ_RC_Helper helper, List<ProjectClaimViewModel> claimList)
    {
      // Each step checks claim.Config itself, so claims without a rule pass through unchanged.
      claimList.ForEach(claim =>
      {
        // подготовка виз
        RegisterVisaSign(claim, helper);

        // подготовка вложенных файлов
        RegisterAttachments(claim, helper);

        // подготовка связей
        RegisterLinks(claim, helper);
      });
    }

    /// <summary>
    /// Регистрация виз.
    /// </summary>
    private static void RegisterVisaSign(ProjectClaimViewModel claim, PRJ_RC_Helper helper)
    {
      if (claim.Config == null)
      {
        return;
      }

      var sendProjectOptions = claim.Config.Project;
      // The first recipient is enough because all recipients of a group share the participant's
      // organization; grouping never produces an empty group.
      var dueRecipientOrganization = claim.Recipients.First().PERSON_Ref.Entity.DUE_ORGANIZ;

      // Candidates are all visa entries of the project, not only the recipients, so other signers'
      // visas can travel with the claim.
      claim.VisaSign.AddRange(helper.PrjRc.PRJ_VISA_SIGN_List.Where(vs => CanSendPrjVisaSign(vs, sendProjectOptions, dueRecipientOrganization)));
    }

    /// <summary>
    /// Проверка возможности добавления визы для отправки.
    /// </summary>
    private static bool CanSendPrjVisaSign(PRJ_VISA_SIGN_Entity visaSign, SendProjectOptions sendProjectOptions,
      string dueRecipientOrganization)
    {
      // Entries from the recipient's own organization are always sent.
      bool isRecipientDepartment = visaSign.PERSON_Ref.Entity.DUE_ORGANIZ == dueRecipientOrganization;

      // Other visas are sent with All, or with Primary when the entry has no DUE_PERSON_PARENT.
      var visaInclude = isRecipientDepartment
        || sendProjectOptions.Visa.Include == VisaInclude.All
        || sendProjectOptions.Visa.Include == VisaInclude.Primary && string.IsNullOrEmpty(visaSign.DUE_PERSON_PARENT);

      var signInclude = isRecipientDepartment
        || sendProjectOptions.Sign.Include == SignInclude.All;

      // KIND 1 is treated as a signature and every other kind as a visa. For example, a foreign
      // signature is sent only with Sign All, and a foreign top-level visa is sent with Visa
      // Primary.
      return visaSign.KIND == 1 ? signInclude : visaInclude;
    }

    /// <summary>
    /// Регистрация вложения.
    /// </summary>
    private static void RegisterAttachments(ProjectClaimViewModel claim, PRJ_RC_Helper helper)
    {
      if (claim.Config == null)
      {
        return;
      }

      var config = claim.Config;
      var fileOptions = config.Project.FileOptions;
      var filterByAccess = false;
      IEnumerable<long> accessList = new long[] { };
      var extFilter = new FileExtFilter(fileOptions.Extensions);
      if (!string.IsNullOrEmpty(fileOptions.AccessList))
      {
        filterByAccess = true;
        accessList = fileOptions.AccessList.Split('|').Select(a => Convert.ToInt64(a));
      }

      var maxLength = fileOptions.MaxLength.GetValueOrDefault();
      // A file whose CATEGORY equals a visa entry's DUE_PERSON follows that entry's sign or visa
      // content setting; other files follow the project file setting. The size, access, extension
      // and SEND_ENABLED filters match the document version.
      claim.Attachments.AddRange(helper.PrjRc.REF_FILE_List.Where(f => NeedSendPrjFile(config, helper.PrjRc.PRJ_VISA_SIGN_List.FirstOrDefault(vs => vs.DUE_PERSON == f.CATEGORY))
          && (maxLength == 0 || (f.FILESIZE.HasValue && Decimal.Divide(f.FILESIZE.Value, 1024) <= maxLength))
          && (filterByAccess ? f.SECURLEVEL.HasValue && accessList.Contains(f.SECURLEVEL.Value) : true)
          && extFilter.IsValidExt(f.NAME) && (f.SEND_ENABLED.HasValue ? f.SEND_ENABLED == 1 : true))
        .Select(f => new ClaimAttachmentViewModel
        {
          Confidential = f.SECURITY_CL_Ref?.Entity?.CONFIDENTIONAL == 1,
          FileId = f.ISN_REF_FILE,
          DisplayName = f.NAME,
          DisplayDescription = f.DESCRIPTION,
          Filesize = f.FILESIZE.GetValueOrDefault(),
          CanView = helper.CanViewFile((REF_FILE_Ref)f.Ref)
        }));
    }

    /// <summary>
    /// Регистрация связей.
    /// </summary>
    private static void RegisterLinks(ProjectClaimViewModel claim, PRJ_RC_Helper helper)
    {
      if (claim.Config == null)
      {
        return;
      }

      var linkInclude = claim.Config.Project.Link.Include;
      if (linkInclude == LinkInclude.None)
      {
        return;
      }

      // Same link selection as for documents, but with the project link options; for example,
      // "3|7" keeps link types 3 and 7.
      var allLinkList = helper.PrjRc.REF_LINK_List.Where(l => l.KIND_LINKED_DOC < KIND_DOC.SHABLON);
      switch (linkInclude)
      {
        case LinkInclude.All:
          claim.Links.AddRange(allLinkList);
          break;
        case LinkInclude.List:
          var linkTypeIdList = claim.Config.Project.Link.LinkTypeList.Split('|').Select(linkTypeID => long.Parse(linkTypeID));
          claim.Links.AddRange(allLinkList.Join(linkTypeIdList, refLink => refLink.ISN_CLLINK, linkTypeID => linkTypeID, (refLink, linkTypeID) => refLink));
          break;
      }
    }

    /// <summary>
    /// Необходимость отправлять файл по настройкам выбранной рассылки.
    /// </summary>
    private static bool NeedSendPrjFile(SendProjectRuleConfig rule, PRJ_VISA_SIGN_Entity visaSign)
    {
      // A null visaSign means the file is not tied to any visa or signature entry.
      SendProjectOptions projectOptions = rule.Project;
      return visaSign != null
        ? visaSign.KIND == 1 ? projectOptions.Sign.Content.File.Include : projectOptions.Visa.Content.File.Include
        : projectOptions.File.Include;
    }

    public static USER_LISTS_Entity GetIODList()
    {
      // The list entity is found once and kept in a static field shared by all callers. If it is
      // not found, the field stays null and the query is repeated on the next call.
      if (_iodList == null)
      {
        var q = new Query<USER_LISTS_Entity>();
        q.TextCriterion(ul => ul.NAME, "IOD_ORG", true);
        q.SetCriterion(ul => ul.LIST_KIND, 1);
        q.SetCriterion(ul => ul.CLASSIF_ID, USER_LISTS_Helper.ClassifId("ORGANIZ_CL"));
        q.SetCriterion(ul => ul.ISN_LCLASSIF, -99L);
        _iodList = EntityHelper.Search<USER_LISTS_Entity>(q).FirstOrDefault();
      }

      // The cached entity is reloaded on every call, so the caller gets its current stored state.
      return _iodList == null ? null : EntityHelper.Reload(_iodList, LoadOptions.Reload);
    }

    private static List<ORGANIZ_CL_Ref> GetIODOrganizations()
    {
      // The list number comes from GetIODList, so its reload runs each time a claim list is built.
      // The result is compared by DUE with each participant's organization.
      var iodListIsn = GetIODList()?.ISN_LIST ?? 0L;
      var q = new Query<ORGANIZ_CL_Entity>();
      q.SA.Criteria["LISTITEM.ISN_LIST"] = iodListIsn.ToString();

      return EntityHelper.SearchRef<ORGANIZ_CL_Ref>(q.SA);
    }
  }
}
