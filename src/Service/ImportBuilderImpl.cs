/*
 * Builds registration cards from an imported exchange package, and only inside an open database
 * transaction. Import picks the single main document from Passport and resolves its document
 * group. Depending on the document's Type, it then fills either a document card through
 * DOC_RC_Helper or a project card through PRJ_RC_Helper. Each Import* method maps one list of
 * package elements onto rows of that card, resolving organizations, people, citizens and
 * classifiers through base-class lookups and passing mismatches to CollisionHandler. File and
 * signature content is fetched through GetResourceContent by resource name. For documents, tasks
 * then become resolutions level by level, and _registeredResolutions maps package task IDs to
 * created resolutions so that children can find their parents.
 */
namespace Briraria.Delo.Sev.Service
{
/*------------------------------------------------------------------------------*/
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Security.Cryptography;
  using Briraria.Delo.XSD;
  using Briraria.Delo.Common;
  using Briraria.Delo96.Api;
  using Briraria.Delo96.Api.Entities;
  using Briraria.Delo96.Api.Entities.Helpers;
  using Briraria.Delo.Sev.XSD.Rule;
/*------------------------------------------------------------------------------*/
# region ImportBuilderImpl

  /// <summary>
  /// Импорт документов.
  /// </summary>
  internal class ImportBuilderImpl : BaseImportHelper
  {
  /*------------------------------------------------------------------*/
    private Dictionary<string, RESOLUTION_Ref> _registeredResolutions;
    /*------------------------------------------------------------------*/
    public IExportInfo Passport { get; set; }
    /// <summary>
    /// Must be set before Import runs. It returns a resource's content by unique name: a string is
    /// handled as a file path, a byte array as the content itself, and null means the package lacks
    /// that resource.
    /// </summary>
    public Func<string, object> GetResourceContent { get; set; }

    /// <summary>
    /// Raised once for each REF_SEND row created on a document card. It receives that row and the
    /// package Addressee it came from, so subscribers can fill further fields. DOC_WHO rows do not
    /// raise it.
    /// </summary>
    internal event DocAddresseeImportHandler OnDocAddresseeImporting;
    /// <summary>
    /// Raised once for each PRJ_REF_SEND row created on a project card, with the source Addressee,
    /// after the row has been appended.
    /// </summary>
    internal event PrjAddresseeImportHandler OnPrjAddresseeImporting;

    /// <summary>
    /// The base class gets the department link taken from the current card of the view context. The
    /// settings below are assigned once here and stay in place for every later lookup made during
    /// this builder's import.
    /// </summary>
    public ImportBuilderImpl(RequestContextBase context)
      : base(null, ClassifHelper.GetDepartmentLinkFromDepartment(context.ViewContext().CURRENT_CARD))
    {
      this.Context = context;
      // Associations go through the context's change set, so the mappings they record belong to
      // the same pending changes as the cards built here.
      this.DocUidAssocHelper = new SevAssociationHelper(context.Changes);
      this.GetClassifUseLID = true;
      this.GetClassifUseUID = false;
      this.CollisionHandler = new BaseImportCollisionHandler();
    }
    /// <summary>
    /// Выполнение импорта.
    /// </summary>
    public void Import()
    {
      if (!WorkContext.Current.Head.InDbTran)
        throw AppTrace.Err("Выполнение импорта данных допустимо только в контексте транзакции СУБД.");
      // Where is lazy, so Count and Single each filter the document list again. Both calls see the
      // same list because nothing here changes it in between.
      var mightBeMainDocuments = this.Passport.GetDocumentList().Where(d => d.MainDocument);
      var mainDocumentQty = mightBeMainDocuments.Count();
      // Zero main documents is reported as a collision. The count in the detail text is therefore
      // always 0 here.
      if (mainDocumentQty == 0)
        this.CollisionHandler.Collision(
          "Невозможно определить загружаемый документ.",
          string.Format("Документов с признаком MainDocument: {0}.",
          mainDocumentQty),
          true);
      // Single takes the one main document. If two or more documents carry MainDocument, Single
      // throws InvalidOperationException instead of reporting a collision.
      var mainDocument = mightBeMainDocuments.Single();
      // The group is looked up by the LID, UID and Name of Document/Group. Every card field set
      // later depends on this group, including its RC_TYPE and the descriptors of additional
      // fields.
      DOCGROUP_CL_Entity dg =
        GetClassif<DOCGROUP_CL_Entity>(
          mainDocument.Group.LID,
          mainDocument.Group.UID,
          mainDocument.Group.Name,
          false,
          1);
      if (dg is null)
        this.CollisionHandler.Collision(
          "Не найдена группа документов по значениям элемента Document/Group.",
          string.Format("LID: \"{0}\", UID: \"{1}\", Name: \"{2}\".", mainDocument.Group.LID, mainDocument.Group.UID, mainDocument.Group.Name),
          true);

      // Only Incoming and Created produce a document card. Every other DocumentType value is
      // imported as a project card.
      if (mainDocument.Type == DocumentType.Incoming ||
        mainDocument.Type == DocumentType.Created)
        ImportDocument(mainDocument, dg);
      else
        ImportProject(mainDocument, dg);
    }
    /*---------- private ------------------------------------------------------------------*/
    private void ImportProject(Briraria.Delo.XSD.Document document, DOCGROUP_CL_Entity dg)
    {
      // UseTempIsn is switched on before Create, so the new project card and the rows appended to
      // it below are all built through the same helper.
      var prjHlp = new PRJ_RC_Helper(this.Context);
      prjHlp.UseTempIsn = true;
      KIND_DOC kindDoc;

      // The assignment inside the condition fixes kindDoc to OUTGOING for the message. A project's
      // group must have the outgoing card type, so a group of any other type is reported.
      if (dg.RC_TYPE.Value != (int)(kindDoc = KIND_DOC.OUTGOING))
        this.CollisionHandler.Collision(
          "Тип РК группы документов не совпадает с типом определенным по значению элемента Document/Type.",
        string.Format("Группа документов: \"{0}\", тип РК: \"{1}\", определен тип РК: \"{2}\".",
           dg.CLASSIF_NAME,
           FormatKindDoc((KIND_DOC)dg.RC_TYPE),
           FormatKindDoc(kindDoc)),
          optionalSkip: true);

      // The group must have PRJ_NUM_FLAG equal to 1 to allow project cards. Any other value is
      // reported.
      if (dg.PRJ_NUM_FLAG != 1)
        this.CollisionHandler.Collision(
          "Настройка группы документов не допускает создание РКПД.",
        string.Format("Группа документов: \"{0}\".",
        dg.CLASSIF_NAME),
          optionalSkip: true);

      // The right to execute resolutions is checked only when AccessibleToWho is set. With no such
      // user, the check is skipped.
      if (this.AccessibleToWho != null)
        if (!this.AccessibleToWho.Rights.HasExecResolution)
          this.CollisionHandler.Collision(
            "Не достаточно прав для выполнения операции.",
          string.Format(
            "Пользователь \"{0}\" не имеет права исполнения резолюций.",
            this.AccessibleToWho.CLASSIF_NAME),
            optionalSkip: true);

      // Create must come before any field assignment or Append call, because every later step
      // reads prjHlp.PrjRc or adds rows to it.
      var prjRc = prjHlp.Create(dg.Ref);
      if (document.RegistrationInfo != null)
      {
        // The date is copied only when the package flags it as specified. Otherwise PRJ_DATE stays
        // untouched, and the IsDirty check below fills it in.
        if (document.RegistrationInfo.DateSpecified)
          prjRc.PRJ_DATE = document.RegistrationInfo.Date;

        // The registration number is used as the free-form number and checked against a
        // 64-character limit.
        if (!String.IsNullOrEmpty(document.RegistrationInfo.Number))
          prjRc.FREE_NUM = this.ValidateLength(document.RegistrationInfo.Number, 64, "№ документа");
      }
      // IsDirty tells whether PRJ_DATE was assigned above. For example, with no RegistrationInfo,
      // or with DateSpecified false, the project gets today's date.
      if (!prjRc.IsDirty("PRJ_DATE"))
        prjRc.PRJ_DATE = DateTime.Today;

      // Delivery type has no meaning on a project card, so any DeliveryType element is reported
      // rather than ignored.
      if (document.DeliveryType != null)
        this.CollisionHandler.Collision(
          "Элемент Document/DeliveryType не допустим для РК этого типа.",
        string.Format("Тип РК: \"{0}\", DeliveryType: \"{1}\".",
           FormatKindDoc(KIND_DOC.OUTGOING),
          document.DeliveryType.Name),
          optionalSkip: false);

      // Annotation and Consists are normalized before their length is checked, against 2000 and
      // 255 characters. The note is checked without normalization.
      prjRc.ANNOTAT = ValidateLength(NormalizeText(document.Annotation), 2000, "Содержание");
      prjRc.CONSISTS = ValidateLength(NormalizeText(document.Consists), 255, "Состав");
      prjRc.NOTE = this.ValidateLength(document.Note, 2000, "Примечание документа");

      // A project card has no collective flag, so any value of Collective, true or false, is
      // reported.
      if (document.Collective.HasValue)
        this.CollisionHandler.Collision(
          "Элемент Document/Collective не допустим для РК этого типа.",
        string.Format("Тип РК: \"{0}\", Collective: \"{1}\".",
        FormatKindDoc(KIND_DOC.OUTGOING),
        document.Collective),
          optionalSkip: false);

      // Writers become executors of the project. It is called after Create because it appends
      // PRJ_EXEC rows to the card.
      this.ImportExec(prjHlp, document.Writer);

      // The control deadline becomes the project's planned date. Without Control, PLAN_DATE is
      // left as Create set it.
      if (document.Control != null)
        prjRc.PLAN_DATE = document.Control.Deadline;

      if (document.Access != null)
      {
        // The access level is found by LID, UID and Name. Its ISN_LCLASSIF is stored as SECURLEVEL
        // only when found.
        var sl = GetClassif<SECURITY_CL_Entity>(
          document.Access.LID,
          document.Access.UID,
          document.Access.Name);
        if (sl is null)
          this.CollisionHandler.Collision("Не найден гриф доступа по значениям элемента Document/Access.",
            string.Format("LID: \"{0}\", UID: \"{1}\", Name: \"{2}\".",
            document.Access.LID,
            document.Access.UID,
            document.Access.Name),
            optionalSkip: true);
        else
          prjRc.SECURLEVEL = sl.ISN_LCLASSIF;
      }

      // Each list is imported into the same card in a fixed order. Files come before addressees
      // and approvals, so the card's own files are attached before approval files are added.
      this.ImportRubric(prjHlp, document.Rubric);
      this.ImportProjectFiles(prjHlp, document.File);
      this.ImportAddressee(prjHlp, document.Addressee);
      this.ImportApproval(prjHlp, document.Approval);
      this.ImportAddReq(prjHlp, document.AdditionalField);
      this.ImportLink(prjHlp, document.Link);

      // Default rules run before validation, so fields they fill are not counted as missing.
      prjHlp.ApplyDefaultRules();
      var illFilledRules = new List<string>();
      // Missing mandatory fields are collected by name into illFilledRules. They are reported
      // together as one comma-separated detail string.
      if (prjHlp.ValidateMandatoryRules(PrjMandatoryRules.Default, illFilledRules) == false)
        this.CollisionHandler.Collision("Отсутствуют значения в одном или нескольких реквизитах.",
          string.Join(", ", illFilledRules.ToArray()),
          optionalSkip: true);
    }
    /// <summary>
    /// Links are built from the whole document list in Passport, not from the argument. Each link
    /// found is added through Append_REF_LINK on the project card.
    /// </summary>
    private void ImportLink(PRJ_RC_Helper prjHlp, List<Link> list)
    {
      var sender = this.Passport.GetSender();
      // The sender's organization is null when the passport has no sender or the sender has no
      // Contact.
      var senderOrg = sender?.Contact == null ? null : sender?.Contact?.Organization;
      this.RegisterLinks(Passport.GetDocumentList(), senderOrg, new ReceiveLinkOptions() { Use = LinkUse.All }, prjHlp.Append_REF_LINK);
    }
    private void ImportAddReq(PRJ_RC_Helper prjHlp, List<AdditionalField> list)
    {
      // The additional-field descriptors are those defined on the project's own document group. A
      // package field is accepted only if one of them matches it.
      var ardList = ClassifHelper.GetARDescriptList(prjHlp.PrjRc.DOCGROUP_Ref);
      // All values go into the first AR_PRJ_VALUE row. First throws InvalidOperationException if
      // the card has no such row.
      var arVal = prjHlp.PrjRc.AR_PRJ_VALUE_List.First();
      foreach (var af in list)
      {
        // Matching is case-insensitive on both the UI name and the type name. For example, Name
        // "Код" with Type String matches a descriptor with UI_NAME "КОД" and AR_TYPE "string".
        var ard = ardList.Where(ard => string.Compare(ard.UI_NAME, af.Name, true) == 0 && string.Compare(ard.AR_TYPE, af.Type.ToString(), true) == 0).FirstOrDefault();
        if (ard == null)
          this.CollisionHandler.Collision("Дополнительный реквизит не определен на группе документов.",
            string.Format("Name: \"{0}\", Value: \"{1}\".", af.Name, af.Value),
            false);
        else
          arVal.SetVal(ard.API_NAME, af.Value);
      }
    }
    /// <summary>
    /// Each Approval becomes one PRJ_VISA_SIGN row. An approval that fails a check is reported and
    /// skipped, and the loop goes on with the next one.
    /// </summary>
    private void ImportApproval(PRJ_RC_Helper prjHlp, List<Approval> list)
    {
      foreach (var ap in list)
      {
        // These locals are reset on every pass, so a signed approval never leaks its date or type
        // into the next one.
        DEPARTMENT_Ref personRef = null;
        DEPARTMENT_Ref parentRef = null;
        DateTime? signDate = default;
        long? visaType = default;
        long? signType = default;

        var approverContact = ap.Contact;
        // An approver from the owner organization must be an official person found in the
        // department tree. An approver from another organization is turned into a department
        // reference through its contact.
        var approverOrg = this.GetOrganization(approverContact);
        if (approverOrg is null)
        {
          this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Approval.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(ap.Contact)),
            optionalSkip: false);
          continue;
        }
        if (this.IsOwnerOrganization(approverOrg.DUE))
        {
          // For the owner organization, the official person is required. An approver given only by
          // department is reported and skipped.
          if (approverContact.OfficialPerson == null)
          {
            this.CollisionHandler.Collision("Не указано должностное лицо в элементе Approval.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(ap.Contact)),
              optionalSkip: false);
            continue;
          }
          var person = this.GetOfficialPerson(approverContact);
          if (person == null)
          {
            this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Approval.",
              string.Format("Контакт: \"{0}\".", this.FormatContact(ap.Contact)),
              optionalSkip: false);
            continue;
          }
          personRef = person.Ref;
        }
        else
        {
          // For an outside organization, the contact is found or created through GetContact and
          // converted to a DEPARTMENT_Ref. That reference is then used like an internal person.
          personRef = ClassifHelper.Contact2Department(this.GetContact(approverOrg, approverContact));
        }

        // ParentContact is optional and resolved by the same rules as the approver. Failures here
        // are reported but do not skip the approval; parentRef just stays null.
        var parentContact = ap.ParentContact;
        if (parentContact != null)
        {
          var parentOrg = this.GetOrganization(parentContact);
          if (parentOrg is null)
          {
            this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Approval/ParentContact.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(ap.ParentContact)),
              optionalSkip: false);
          }
          else if (this.IsOwnerOrganization(parentOrg.DUE))
          {
            if (parentContact.OfficialPerson == null)
            {
              this.CollisionHandler.Collision("Не указано должностное лицо в элементе Approval/ParentContact.",
                string.Format("Контакт: \"{0}\".", this.FormatContact(ap.ParentContact)),
                  optionalSkip: false);
            }
            else
            {
              var person = this.GetOfficialPerson(parentContact);
              if (person == null)
              {
                this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Approval/ParentContact.",
                  string.Format("Контакт: \"{0}\".", this.FormatContact(ap.ParentContact)),
                  optionalSkip: false);
              }
              else
              {
                parentRef = person.Ref;
              }
            }
          }
          else
          {
            parentRef = ClassifHelper.Contact2Department(this.GetContact(parentOrg, parentContact));
          }
        }
        // The same person may appear only once among approvers. The check compares DUE values
        // against rows already on the card, including rows appended earlier in this loop.
        if (prjHlp.PrjRc.PRJ_VISA_SIGN_List.Exists(pvs => pvs.DUE_PERSON == personRef.DUE))
        {
          this.CollisionHandler.Collision("Должностное лицо указано повторно в списке согласующих.",
            FormatDoubleVS(personRef.Entity.CLASSIF_NAME, (int)ap.Kind),
              optionalSkip: false);
          continue;
        }

        // The visa or sign type is looked up only for approvals that carry SignDate. Unsigned
        // approvals keep all three values null.
        if (ap.SignDate.HasValue)
        {
          signDate = ap.SignDate;
          if (ap.Kind == ApprovalKind.Visa)
          {
            // For a visa, MainInfo names a visa type classifier. If it is not found, the whole
            // approval is skipped.
            var visa = this.GetClassif<VISA_TYPE_CL_Entity>(null, ap.MainInfo);
            if (visa == null)
            {
              this.CollisionHandler.Collision("Не найден тип визы по значению элемента Approval/MainInfo.",
                string.Format("MainInfo: \"{0}\".", ap.MainInfo),
                optionalSkip: false);
              continue;
            }
            visaType = visa.ISN_LCLASSIF;
          }
          else
          {
            // For a signature, MainInfo must yield a sign type. A null result skips the approval.
            signType = GetSignType(ap.MainInfo);
            if (signType == null)
            {
              this.CollisionHandler.Collision("Не определен тип подписи по значению элемента Approval/MainInfo.",
              string.Format("MainInfo: \"{0}\".", ap.MainInfo),
                optionalSkip: false);
              continue;
            }
          }
        }

        // The approval kind enum is passed as its integer value. Parent and person references are
        // fixed at creation.
        var pvs = prjHlp.Append_PRJ_VISA_SIGN(personRef, parentRef, (int)ap.Kind);
        // Date, visa type and sign type are stored only for signed approvals. SIGN_TYPE is
        // computed again from MainInfo.
        if (signDate != null)
        {
          pvs.REP_DATE = signDate;
          pvs.ISN_VISA_TYPE = visaType;
          pvs.SIGN_TYPE = GetSignType(ap.MainInfo);
        }
        // AddInfo becomes the approval text, checked against 2000 characters.
        pvs.REP_TEXT = this.ValidateLength(ap.AddInfo, 2000, "Доп. информация о визировании/подписании проекта");
        // Approval files are tied to the approver through the person's DUE.
        this.ImportVisaSignFiles(prjHlp, ap.File, personRef.DUE);
      }
    }
    /// <summary>
    /// Each Addressee becomes one PRJ_REF_SEND row and raises OnPrjAddresseeImporting. Contact wins
    /// over PrivatePerson when both are given.
    /// </summary>
    private void ImportAddressee(PRJ_RC_Helper prjHlp, List<Addressee> list)
    {
      foreach (var addr in list)
      {
        var orgContact = addr.Contact;
        var privPerson = addr.PrivatePerson;

        if (orgContact != null)
        {
          var org = this.GetOrganization(orgContact);
          if (org is null)
          {
            this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Addressee.",
              string.Format("Контакт: \"{0}\".", this.FormatContact(addr.Contact)),
              optionalSkip: false);
          }
          else if (this.IsOwnerOrganization(org.DUE))
          {
            // Inside the owner organization, an official person takes priority over a department.
            // If neither is given, the addressee is reported and skipped.
            DEPARTMENT_Entity depOrPers;
            if (addr.Contact.OfficialPerson != null)
            {
              depOrPers = this.GetOfficialPerson(addr.Contact);
              if (depOrPers is null)
              {
                this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Addressee.",
                string.Format("Контакт: \"{0}\".", this.FormatContact(addr.Contact)),
                optionalSkip: false);
                continue;
              }
            }
            else if (addr.Contact.Department != null)
            {
              depOrPers = this.GetDepartment(addr.Contact);
              if (depOrPers is null)
              {
                this.CollisionHandler.Collision("Не найдено подразделение, заданное в элементе Addressee.",
                  string.Format("Контакт: \"{0}\".", this.FormatContact(addr.Contact)),
                  optionalSkip: false);
                continue;
              }
            }
            else
            {
              this.CollisionHandler.Collision("Не указаны ни подразделение, ни должностное лицо в элементе Addressee.",
                string.Format("Контакт: \"{0}\".", this.FormatContact(addr.Contact)),
                optionalSkip: false);
              continue;
            }

            var prjSend = prjHlp.Append_PRJ_REF_SEND(depOrPers.Ref);
            this.OnPrjAddresseeImportingFire(prjSend, addr);
          }
          else
          {
            // An addressee from an outside organization is stored as a contact. The row is
            // appended before the name checks, so it exists even if the name needs reporting.
            var prjSend = prjHlp.Append_PRJ_REF_SEND(this.GetContact(org, orgContact));
            var officialPerson = addr.Contact.OfficialPerson;
            var dep = addr.Contact.Department;
            // SEND_PERSON is assigned only when the person's FIO, or else the department name, is
            // longer than SEND_PERSON_MAX_LENGTH. The over-long value then goes through
            // ValidateLength with that limit.
            if (officialPerson != null && (string.IsNullOrEmpty(officialPerson.FIO) ? "" : officialPerson.FIO).Length > PRJ_RC_Helper.SEND_PERSON_MAX_LENGTH)
              prjSend.SEND_PERSON = this.ValidateLength(
                officialPerson.FIO,
                PRJ_RC_Helper.SEND_PERSON_MAX_LENGTH,
                "Кому адресовано");
            else if (dep != null && (string.IsNullOrEmpty(dep.Name) ? "" : dep.Name).Length > PRJ_RC_Helper.SEND_PERSON_MAX_LENGTH)
              prjSend.SEND_PERSON = this.ValidateLength(
                dep.Name,
                PRJ_RC_Helper.SEND_PERSON_MAX_LENGTH,
                "Кому адресовано");
            this.OnPrjAddresseeImportingFire(prjSend, addr);
          }
        }
        else if (privPerson != null)
        {
          // A private person must already match a citizen. Otherwise it is reported and no row is
          // added.
          var ctz = this.GetCitizen(addr.PrivatePerson);
          if (ctz is null)
          {
            this.CollisionHandler.Collision("Не найден гражданин, заданный в элементе Addressee.",
              string.Format("Гражданин: \"{0}\".", addr.PrivatePerson.FIO),
              optionalSkip: false);
          }
          else
          {
            var prjSend = prjHlp.Append_PRJ_REF_SEND(ctz);
            this.OnPrjAddresseeImportingFire(prjSend, addr);
          }
        }
        else
          this.CollisionHandler.Collision("Элемент Document/Addressee не содержит ни элемент Contact, ни элемент PrivatePerson.", null, optionalSkip: false);
      }
    }
    /// <summary>
    /// Raises OnPrjAddresseeImporting only when there are subscribers.
    /// </summary>
    private void OnPrjAddresseeImportingFire(PRJ_REF_SEND_Entity send, Addressee addressee)
    {
      this.OnPrjAddresseeImporting?.Invoke(send, addressee);
    }
    /// <summary>
    /// Works like ImportProjectFiles, but checks files against the PRJ_VISA_SIGN constraints and
    /// attaches each one with the approver's DUE.
    /// </summary>
    private void ImportVisaSignFiles(PRJ_RC_Helper prjHlp, List<DeloFile> files, string duePerson)
    {
      // The constraint helper applies the group's limits for this file category. It is created
      // once per call, so AppendItem sees every file accepted earlier in the same list.
      var frh = new DGFileConstraintHelper()
      {
        Category = "PRJ_VISA_SIGN",
        DueDocGroup = prjHlp.PrjRc.DUE_DOCGROUP
      };
      foreach (var file in files)
      {
        if (file.ResourceID == null)
        {
          this.CollisionHandler.Collision("Элемент Approval/File не имеет ссылки на ресурс с содержимым файла.",
            string.Format("Файл: \"{0}\".", file.Description),
            optionalSkip: false);
          continue;
        }

        // Single needs exactly one resource with the file's ResourceID. None or several throws
        // InvalidOperationException.
        var fileRes = Passport.GetResourceList().Single(r => r.UID == file.ResourceID);
        var resourceSize = this.GetResourceSize(fileRes.UniqueName);
        if (resourceSize == null)
        {
          this.CollisionHandler.Collision("Элемент Header/ResourceList/Resource ссылается на отсутствующий в пакете ресурс.",
            string.Format("UniqueName: \"{0}\".", fileRes.UniqueName),
            optionalSkip: false);
          continue;
        }

        // The FileItem carries only what the constraint checks need: the resource ID, the
        // extension as its name, and the size worked out by RefFileHelper.
        var fileItem = new FileItem()
        {
          Isn = file.ResourceID.Value,
          Name = file.Extension,
          isNew = true,
          Size = RefFileHelper.CalculateRefFileSize(resourceSize.Value)
        };
        // The checks run in order: extension, then size, then AppendItem. Only the first failure
        // is reported, and a file is attached only after all three pass.
        if (!frh.CheckFileExt(fileItem))
          this.CollisionHandler.Collision("Файл с таким расширением не разрешен к добавлению.",
            string.Format("Description: \"{0}\", Extension: \"{1}\".", file.Description, file.Extension),
              optionalSkip: false);
        else if (!frh.CheckFileSize(fileItem))
          this.CollisionHandler.Collision("Размер добавляемого файла превышает дозволенный.",
            string.Format("Description: \"{0}\", Size: \"{1}\".", file.Description, fileItem.Size),
              optionalSkip: false);
        else if (!frh.AppendItem(fileItem))
          this.CollisionHandler.Collision("Файл не удовлетворяет ограничениям на добавляемые файлы РК.",
            string.Format("Description: \"{0}\".", file.Description),
              optionalSkip: false);
        else
        {
          // The card row is created first. Its content is then loaded from the resource, and its
          // electronic signatures are imported against it.
          var rf = prjHlp.Append_REF_FILE(file.Extension, duePerson);
          rf.DESCRIPTION = file.Description;

          this.SetFileContents(rf, fileRes.UniqueName);
          this.ImportEds(prjHlp, file, rf);
        }
      }
    }
    /// <summary>
    /// Attaches Document/File entries to the project card, checked against the PRJ_RC constraints
    /// of the card's document group.
    /// </summary>
    private void ImportProjectFiles(PRJ_RC_Helper prjHlp, List<DeloFile> files)
    {
      var frh = new DGFileConstraintHelper()
      {
        Category = "PRJ_RC",
        DueDocGroup = prjHlp.PrjRc.DUE_DOCGROUP
      };
      foreach (var file in files)
      {
        if (file.ResourceID == null)
        {
          this.CollisionHandler.Collision("Элемент Document/File не имеет ссылки на ресурс с содержимым файла.",
            string.Format("Файл: \"{0}\".", file.Description),
            optionalSkip: false);
          continue;
        }

        var fileRes = Passport.GetResourceList().Single(r => r.UID == file.ResourceID);
        var resourceSize = this.GetResourceSize(fileRes.UniqueName);
        if (resourceSize == null)
        {
          this.CollisionHandler.Collision("Элемент Header/ResourceList/Resource ссылается на отсутствующий в пакете ресурс.",
            string.Format("UniqueName: \"{0}\".", fileRes.UniqueName),
            optionalSkip: false);
          continue;
        }

        var fileItem = new FileItem()
        {
          Isn = file.ResourceID.Value,
          Name = file.Extension,
          isNew = true,
          Size = RefFileHelper.CalculateRefFileSize(resourceSize.Value)
        };
        if (!frh.CheckFileExt(fileItem))
          this.CollisionHandler.Collision("Файл с таким расширением не разрешен к добавлению.",
            string.Format("Description: \"{0}\", Extension: \"{1}\".", file.Description, file.Extension),
              optionalSkip: false);
        else if (!frh.CheckFileSize(fileItem))
          this.CollisionHandler.Collision("Размер добавляемого файла превышает дозволенный.",
            string.Format("Description: \"{0}\", Size: \"{1}\".", file.Description, fileItem.Size),
              optionalSkip: false);
        else if (!frh.AppendItem(fileItem))
          this.CollisionHandler.Collision("Файл не удовлетворяет ограничениям на добавляемые файлы РК.",
            string.Format("Description: \"{0}\".", file.Description),
              optionalSkip: false);
        else
        {
          var rf = prjHlp.Append_REF_FILE(file.Extension);
          rf.DESCRIPTION = file.Description;

          this.SetFileContents(rf, fileRes.UniqueName);
          this.ImportEds(prjHlp, file, rf);
        }
      }
    }
    /// <summary>
    /// Each rubric is looked up by LID, UID and Name. Rubrics not found are reported and left off
    /// the card.
    /// </summary>
    private void ImportRubric(PRJ_RC_Helper prjHlp, List<Rubric> list)
    {
      foreach (var r in list)
      {
        var rubric = this.GetClassif<RUBRIC_CL_Entity>(r.LID, r.UID, r.Name);
        if (rubric is null)
          this.CollisionHandler.Collision("Не найдена рубрика по значениям элемента Document/Rubric.",
            string.Format("LID: \"{0}\", UID: \"{1}\", Name: \"{2}\".", r.LID, r.UID, r.Name),
            optionalSkip: false);
        else
          prjHlp.Append_PRJ_REF_RUBRIC(rubric.Ref);
      }
    }
    /// <summary>
    /// Project writers must belong to the owner organization and be named as an official person.
    /// Giving only a department is reported, unlike on document cards.
    /// </summary>
    private void ImportExec(PRJ_RC_Helper prjHlp, List<Writer> list)
    {
      foreach (var w in list)
      {
        var org = this.GetOrganization(w.Contact);
        if (org is null)
          this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Writer.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
            optionalSkip: false);
        else
        {
          // OwnerOrgDUE is null when the builder has no owner organization reference. In that case
          // this comparison reports every writer.
          if (org.DUE != this.OwnerOrgDUE)
          {
            this.CollisionHandler.Collision("Исполнитель документа не из текущей организации.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
            optionalSkip: false);
            continue;
          }
          if (w.Contact.OfficialPerson == null)
          {
            this.CollisionHandler.Collision("Не указано должностное лицо в элементе Writer.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
            optionalSkip: false);
            continue;
          }
          var dep = this.GetOfficialPerson(w.Contact);
          if (dep is null)
            this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Writer.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
            optionalSkip: false);
          else
            prjHlp.Append_PRJ_EXEC(dep.Ref);
        }
      }
    }
    /// <summary>
    /// Builds a document card: it checks rights, settles the card kind, fills fields and lists,
    /// validates mandatory fields, and then imports tasks as resolutions.
    /// </summary>
    private void ImportDocument(Document document, DOCGROUP_CL_Entity dg)
    {
      var docHlp = new DOC_RC_Helper(this.Context);
      // Registration rights are checked only when AccessibleToWho is set, and only for the target
      // group in the current card index.
      docHlp.UseTempIsn = true;

      if (this.AccessibleToWho != null)
        if (!docHlp.CanRegister(dg.Ref))
          this.CollisionHandler.Collision("Не достаточно прав для выполнения операции.",
          string.Format("Пользователь \"{0}\" не имеет права регистрации РК группы \"{1}\" в картотеке \"{2}\".",
            this.AccessibleToWho.CLASSIF_NAME,
            dg.CLASSIF_NAME,
            docHlp.ViewContext.CardRef.Entity.CARD_NAME),
            optionalSkip: true);

      KIND_DOC kindDoc;
      // The card kind comes from Type and the authors. Created gives OUTGOING. Incoming with any
      // Author/Contact gives INCOMING; otherwise it gives LETTER.
      if (document.Type == DocumentType.Created)
      {
        // A Created document may carry only organization authors and needs at least one of them.
        if (document.Author.Exists(a => a.PrivatePerson != null))
          this.CollisionHandler.Collision("Элемент Document типа Created не должен иметь элементов Author/PrivatePerson.", null, optionalSkip: true);

        if (!document.Author.Exists(a => a.Contact != null))
          this.CollisionHandler.Collision("Элемент Document типа Created должен иметь хотя бы один элемент Author/Contact.", null, optionalSkip: true);

        kindDoc = KIND_DOC.OUTGOING;
      }
      else
      {
        if (document.Author.Exists(a => a.Contact != null))
        {
          if (document.Author.Exists(a => a.PrivatePerson != null))
            this.CollisionHandler.Collision("Элемент Document типа Incoming имеющий элемет Author/Contact не должен иметь также элементы Author/PrivatePerson.", null, optionalSkip: true);

          kindDoc = KIND_DOC.INCOMING;
        }
        else
        {
          // For example, an Incoming document whose authors are all private persons, or which has
          // no authors at all, is imported as a citizen letter.
          kindDoc = KIND_DOC.LETTER;
        }
      }

      // The card kind worked out from the package must match the group's RC_TYPE. A mismatch is
      // reported.
      if (dg.RC_TYPE.Value != (int)kindDoc)
        this.CollisionHandler.Collision("Тип РК группы документов не совпадает с типом определенным по значению элементов Document/Type и Document/Author.",
          string.Format("Группа документов: \"{0}\", тип РК: \"{1}\", определен тип РК: \"{2}\".",
            dg.CLASSIF_NAME,
            FormatKindDoc((KIND_DOC)dg.RC_TYPE),
            FormatKindDoc(kindDoc)),
          optionalSkip: true);

      // Create must come before every assignment and Append below, because they all work on
      // docHlp.DocRc.
      var docRc = docHlp.Create(dg.Ref);

      if (document.RegistrationInfo != null)
      {
        if (document.RegistrationInfo.DateSpecified)
          docRc.DOC_DATE = document.RegistrationInfo.Date;
        if (!String.IsNullOrEmpty(document.RegistrationInfo.Number))
          docRc.FREE_NUM = ValidateLength(document.RegistrationInfo.Number, 64, "№ документа");
      }
      // If no specified registration date was copied above, the document gets today's date.
      if (!docRc.IsDirty("DOC_DATE"))
        docRc.DOC_DATE = DateTime.Today;

      // A delivery type is allowed only on incoming cards and citizen letters. The else branch is
      // reached only for OUTGOING, which is why its message names that kind.
      if (document.DeliveryType != null)
      {
        if (kindDoc == KIND_DOC.INCOMING || kindDoc == KIND_DOC.LETTER)
        {
          var dt = GetClassif<DELIVERY_CL_Entity>(
            document.DeliveryType.LID,
            document.DeliveryType.UID,
            document.DeliveryType.Name);
          if (dt is null)
            this.CollisionHandler.Collision("Не найден вид доставки по значениям элемента Document/DeliveryType.",
              string.Format("LID: \"{0}\", UID: \"{1}\", Name: \"{2}\".",
              document.DeliveryType.LID,
              document.DeliveryType.UID,
              document.DeliveryType.Name),
              optionalSkip: true);
          else
            docRc.ISN_DELIVERY = dt.ISN_LCLASSIF;
        }
        else
          this.CollisionHandler.Collision("Элемент Document/DeliveryType не допустим для РК этого типа.",
          string.Format("Тип РК: \"{0}\", DeliveryType: \"{1}\".",
             FormatKindDoc(KIND_DOC.OUTGOING),
            document.DeliveryType.Name),
            optionalSkip: false);
      }

      // The same limits as on project cards apply: 2000 characters for the annotation, 255 for
      // consists, and 2000 for the note.
      docRc.ANNOTAT = ValidateLength(NormalizeText(document.Annotation), 2000, "Содержание");
      docRc.CONSISTS = ValidateLength(NormalizeText(document.Consists), 255, "Состав");
      docRc.NOTE = this.ValidateLength(document.Note, 2000, "Примечание документа");

      // Only a citizen letter stores the collective flag: 1 when Collective is true, and 0 when it
      // is false or absent. On other kinds, any value is reported.
      if (kindDoc == KIND_DOC.LETTER)
        docRc.ISCOLLECTIVE = document.Collective == true ? 1 : 0;
      else if (document.Collective.HasValue)
        this.CollisionHandler.Collision("Элемент Document/Collective не допустим для РК этого типа.",
        string.Format("Тип РК: \"{0}\", Collective: \"{1}\".",
        FormatKindDoc(kindDoc),
        document.Collective),
          optionalSkip: false);

      // Addressees are imported before the authors. For INCOMING and LETTER cards this includes
      // the internal recipients from the owner organization.
      this.ImportSendAndWho(docHlp, document.Addressee);

      // Authors are handled per kind: correspondents for incoming, citizens for letters, and
      // signers or outside organizations for outgoing.
      switch (kindDoc)
      {
        case KIND_DOC.INCOMING:
          ImportCorresp(docHlp, document.Author);
          break;
        case KIND_DOC.LETTER:
          ImportLetter(docHlp, document.Author);
          break;
        case KIND_DOC.OUTGOING:
          ImportSignAndSoisp(docHlp, document.Author);
          break;
      }

      if (document.Access != null)
      {
        var sl = GetClassif<SECURITY_CL_Entity>(
          document.Access.LID,
          document.Access.UID,
          document.Access.Name);
        if (sl is null)
          this.CollisionHandler.Collision("Не найден гриф доступа по значениям элемента Document/Access.",
            string.Format("LID: \"{0}\", UID: \"{1}\", Name: \"{2}\".",
            document.Access.LID,
            document.Access.UID,
            document.Access.Name),
            optionalSkip: true);
        else
          docRc.SECURLEVEL = sl.ISN_LCLASSIF;
      }

      // These lists all go to the created card. The files come last among them, so each file's
      // signatures are added once the card's other rows exist.
      this.ImportRubric(docHlp, document.Rubric);
      this.ImportExec(docHlp, document.Writer);
      this.ImportVisa(docHlp, document.Visa);
      this.ImportAddReq(docHlp, document.AdditionalField);
      this.ImportLink(docHlp, document.Link);
      this.ImportDocFiles(docHlp, document.File);
      // As with projects, defaults are applied before the mandatory-field check.
      docHlp.ApplyDefaultRules();
      var illFilledRules = new List<string>();
      if (docHlp.ValidateMandatoryRules(DocMandatoryRules.Default, illFilledRules) == false)
        this.CollisionHandler.Collision("Отсутствуют значения в одном или нескольких реквизитах.",
          string.Join(", ", illFilledRules.ToArray()),
          optionalSkip: true);

      // A fresh map is created for each document. Task IDs from an earlier import cannot resolve
      // parents here.
      this._registeredResolutions = new Dictionary<string, RESOLUTION_Ref>();
      // Tasks need the finished card, because every resolution is created through docHlp.
      ImportTasks(docHlp, document.DocumentID);
    }
    /// <summary>
    /// Imports the tasks of one document breadth-first, so that every parent resolution exists
    /// before its children. Tasks left over at the end are reported as one collision.
    /// </summary>
    private void ImportTasks(DOC_RC_Helper docHlp, string documentID)
    {
      // A working copy of the task list. Imported tasks are removed from it, so whatever remains
      // at the end was never reached.
      var xsdTasks = new List<Briraria.Delo.XSD.Task>(Passport.GetTaskList());
      // First-level tasks belong to this document and have an empty parent TaskID.
      var xsdLevel1Tasks = xsdTasks.Where(t => (t.Parent.DocumentID == documentID) && (string.IsNullOrEmpty(t.Parent.TaskID)));
      // ToList materializes the level. Removing tasks from xsdTasks inside the loop then does not
      // disturb the sequence being enumerated. Within the first level, tasks with a higher numeric
      // Type are created first.
      xsdLevel1Tasks = xsdLevel1Tasks.OrderByDescending(t => (int)t.Type).ToList();
      // For example, with A at the root, B under A, C under B, and D under a missing X: the passes
      // import A, then B, then C. The fourth level is empty, so the loop stops and D is left over.
      while (xsdLevel1Tasks.Count() > 0)
      {
        foreach (var xsdTask in xsdLevel1Tasks)
        {
          ImportTask(docHlp, xsdTask, xsdTask.Parent.TaskID);
          // Removing each imported task both marks it as done and keeps it out of later level
          // queries.
          xsdTasks.Remove(xsdTask);
        }
        // The IDs of the level just imported become the parents to look for next.
        var prevTasks = xsdLevel1Tasks.Select(t => t.TaskID).ToList();
        xsdLevel1Tasks = xsdTasks.Where(t => (t.Parent.DocumentID == documentID) && (prevTasks.Contains(t.Parent.TaskID))).ToList();
      }
      if (xsdTasks.Count > 0)
      {
        this.CollisionHandler.Collision("Обнаружены поручения со ссылкой на отсутствующее родительское поручение или не на основной документ.", null, optionalSkip: true);
      }
    }
    /// <summary>
    /// Creates one resolution from a package task. It sets text, author, executors, deadline and
    /// category, then records the resolution under the task's ID.
    /// </summary>
    private void ImportTask(DOC_RC_Helper docHlp, Briraria.Delo.XSD.Task XSDTask, string parentId)
    {
      // A clause is expected to sit at the first level. One passed a parent ID is reported.
      if (XSDTask.Type == TaskType.Clause && parentId != null)
      {
        this.CollisionHandler.Collision("Обнаружен пункт документа имеющий родительское поручение.", null, optionalSkip: true);
      }
      // The indexer throws KeyNotFoundException for an unknown parentId. Breadth-first order in
      // ImportTasks makes sure the parent was added first.
      var parentRef = string.IsNullOrEmpty(parentId) ? null : _registeredResolutions[parentId];
      var resHelper = docHlp.CreateResolutionHelper();
      // The task type's integer value selects the resolution kind. parentRef null creates a
      // top-level resolution.
      resHelper.Create((int)XSDTask.Type, parentRef);
      var newRes = resHelper.Res;
      // The send date is the local time of import, not a value from the package.
      newRes.SEND_DATE = DateTime.Now;
      // Privacy is stored as an integer flag through Convert.ToInt32.
      newRes.CONFIDENTIONAL = Convert.ToInt32(XSDTask.Privacy);
      // Only clauses carry an item number, checked against 64 characters.
      if (XSDTask.Type == TaskType.Clause)
        newRes.ITEM_NUMBER = ValidateLength(XSDTask.Number, 64, "Пункт №");
      newRes.RESOLUTION_TEXT = ValidateLength(NormalizeText(XSDTask.Text), 2000, "Текст поручения");
      newRes.NOTE = ValidateLength(NormalizeText(XSDTask.Note), 255, "Примечание поручения");
      // A resolution needs an author given as an official person. Its DUE becomes the resolution's
      // DUE, and its SignDate becomes RESOLUTION_DATE.
      if (XSDTask.Type == TaskType.Resolution)
      {
        if (XSDTask.Author == null || XSDTask.Author.Contact == null || XSDTask.Author.Contact.OfficialPerson == null)
          this.CollisionHandler.Collision("У резолюции отсутствуют или неполные данные об авторе.", null, optionalSkip: true);

        // An author from the owner organization is resolved in the department tree. An author from
        // another organization is taken through its contact and converted to a department, and
        // that department's DUE is used.
        var org4aut = GetOrganization(XSDTask.Author.Contact);
        if (org4aut == null)
          this.CollisionHandler.Collision("Не найдена организация автора резолюции в справочнике \"Организации\".", this.FormatContact(XSDTask.Author.Contact), optionalSkip: true);
        else if (IsOwnerOrganization(org4aut.DUE))
        {
          var dl4aut = GetOfficialPerson(XSDTask.Author.Contact);
          if (dl4aut == null)
            this.CollisionHandler.Collision("Не найден автор резолюции в справочнике \"Подразделения\".", this.FormatContact(XSDTask.Author.Contact), optionalSkip: true);

          newRes.DUE = dl4aut.DUE;
        }
        else
        {
          var contact = GetContact(org4aut, XSDTask.Author.Contact);
          var ad = Briraria.Delo96.Api.Entities.Helpers.ClassifHelper.Contact2Department(contact);
          newRes.DUE = ad.DUE;
        }

        newRes.RESOLUTION_DATE = XSDTask.Author.SignDate;
      }

      // The task files are attached before the executors. They go through the resolution helper,
      // not the card.
      ImportTaskFiles(resHelper, XSDTask.File, XSDTask.TaskID);

      // Executors from the owner organization become department replies; others become contact
      // replies. MAIN_FLAG is 1 for the responsible executor and 0 otherwise.
      foreach (var executor in XSDTask.Executor)
      {
        var org4exec = GetOrganization(executor.Contact);
        if (org4exec == null)
          this.CollisionHandler.Collision("Не найдена организация исполнителя резолюции в справочнике \"Организации\".", this.FormatContact(executor.Contact), optionalSkip: true);

        if (IsOwnerOrganization(org4exec.DUE))
        {
          var dl4exec = GetOfficialPerson(executor.Contact);
          if (dl4exec == null)
            this.CollisionHandler.Collision("Не найден исполнитель резолюции в справочнике \"Подразделения\".", this.FormatContact(executor.Contact), optionalSkip: true);

          var exec = resHelper.Append_REPLY_Department(dl4exec.Ref);
          exec.MAIN_FLAG = Convert.ToInt32(executor.Responsible);
        }
        else
        {
          var contact = GetContact(org4exec, executor.Contact);
          var exec = resHelper.Append_REPLY_Contact(contact);
          exec.MAIN_FLAG = Convert.ToInt32(executor.Responsible);
        }
      }

      // The control deadline becomes the resolution's planned date.
      if (XSDTask.Control != null)
      {
        newRes.PLAN_DATE = XSDTask.Control.Deadline;
      }

      if (XSDTask.Category != null)
      {
        // The category is looked up by LID, UID and Text. It is stored only when found.
        var rc = this.GetClassif<RESOLUTION_CATEGORY_CL_Entity>(XSDTask.Category.LID, XSDTask.Category.UID, XSDTask.Category.Text);
        if (rc is null)
          this.CollisionHandler.Collision("Не найдена категория поручения по значениям элемента Task/Category.",
            string.Format("LID: \"{0}\", UID: \"{1}\", Text: \"{2}\".", XSDTask.Category.LID, XSDTask.Category.UID, XSDTask.Category.Text),
            optionalSkip: false);
        else
          newRes.ISN_CATEGORY = rc.ISN_LCLASSIF;
      }

      // Recording the new resolution lets tasks at the next level use it as their parent.
      // Dictionary.Add throws ArgumentException if the same TaskID appears twice.
      _registeredResolutions.Add(XSDTask.TaskID, newRes.Ref);
    }
    /// <summary>
    /// Импортируются лишь поручения-резолюции с одним файлом-хардкопией.
    /// </summary>
    private void ImportTaskFiles(RESOLUTION_Helper resolutionHelper, List<DeloFile> files, string taskID)
    {
      // Only the first file is read. Any files after it are not looked at.
      var file = files.FirstOrDefault();
      if (file == null)
        return;

      // The file must be described exactly as the task ID plus ".txt". For example, task "T1"
      // accepts only Description "T1.txt"; any other file is reported and skipped.
      if (file.Description != taskID + ".txt")
      {
        this.CollisionHandler.Collision("Загрузка файлов поручений не поддерживается. Элемент Task/File не загружен.",
          string.Format("Файл: \"{0}\".", file.Description),
          optionalSkip: false);
        return;
      }

      if (file.ResourceID == null)
      {
        this.CollisionHandler.Collision("Элемент Task/File не имеет ссылки на ресурс с содержимым файла.",
          string.Format("Файл: \"{0}\".", file.Description),
          optionalSkip: false);
        return;
      }

      // As with card files, exactly one resource must carry the file's ResourceID, otherwise
      // Single throws.
      var fileRes = Passport.GetResourceList().Single(r => r.UID == file.ResourceID);
      var resourceSize = this.GetResourceSize(fileRes.UniqueName);
      if (resourceSize == null)
      {
        this.CollisionHandler.Collision("Элемент Header/ResourceList/Resource ссылается на отсутствующий в пакете ресурс.",
        string.Format("UniqueName: \"{0}\".", fileRes.UniqueName),
          optionalSkip: false);
        return;
      }

      // The file is attached in the resolution hard-copy category. Unlike card files, it skips the
      // group's file constraints.
      var rf = resolutionHelper.Append_REF_FILE(file.Extension, REF_FILE_Entity.ResHardCopyCategory);
      this.SetFileContents(rf, fileRes.UniqueName);
      // Unlike card files, the description here is checked against 255 characters.
      rf.DESCRIPTION = this.ValidateLength(file.Description, 255, "Описание файла");

      // Signatures go through the resolution helper, which implements IFileHelper.
      this.ImportEds(resolutionHelper, file, rf);
    }
    /// <summary>
    /// Same as the project overload: links come from every document in Passport, are tied to the
    /// sender's organization, and are appended to the document card.
    /// </summary>
    private void ImportLink(DOC_RC_Helper docHlp, List<Link> list)
    {
      var sender = this.Passport.GetSender();
      var senderOrg = sender?.Contact == null ? null : sender?.Contact?.Organization;
      this.RegisterLinks(Passport.GetDocumentList(), senderOrg, new ReceiveLinkOptions() { Use = LinkUse.All }, docHlp.Append_REF_LINK);
    }
    /// <summary>
    /// Same matching as the project overload, on the group descriptors of the document card. Values
    /// go into the first AR_RC_VALUE row, and First throws if there is none.
    /// </summary>
    private void ImportAddReq(DOC_RC_Helper docHlp, List<AdditionalField> list)
    {
      var ardList = ClassifHelper.GetARDescriptList(docHlp.DocRc.DOCGROUP_Ref);
      var arVal = docHlp.DocRc.AR_RC_VALUE_List.First();
      foreach (var af in list)
      {
        var ard = ardList.Where(ard => string.Compare(ard.UI_NAME, af.Name, true) == 0 && string.Compare(ard.AR_TYPE, af.Type.ToString(), true) == 0).FirstOrDefault();
        if (ard == null)
          this.CollisionHandler.Collision("Дополнительный реквизит не определен на группе документов.",
            string.Format("Name: \"{0}\", Value: \"{1}\".", af.Name, af.Value),
            optionalSkip: false);
        else
          arVal.SetVal(ard.API_NAME, af.Value);
      }
    }
    /// <summary>
    /// Visas are allowed only on outgoing cards. On any other kind, every Visa element is reported
    /// and skipped.
    /// </summary>
    private void ImportVisa(DOC_RC_Helper docHlp, List<Visa> list)
    {
      foreach (var v in list)
      {
        if (docHlp.DocRc.KIND_DOC != KIND_DOC.OUTGOING)
        {
          this.CollisionHandler.Collision("Элемент Document/Visa не допустим для РК этого типа.",
            string.Format("Тип РК: \"{0}\", Виза: \"{1}\".", FormatKindDoc(docHlp.DocRc.KIND_DOC), this.FormatContact(v.Contact)),
            optionalSkip: false);
          continue;
        }

        // A visa must come from the owner organization and name an official person found there.
        var org = this.GetOrganization(v.Contact);
        if (org is null)
          this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Visa.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(v.Contact)),
            optionalSkip: false);
        else if (org.DUE != this.OwnerOrgDUE)
          this.CollisionHandler.Collision("Виза документа не из текущей организации.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(v.Contact)),
            optionalSkip: false);
        else
        {
          if (v.Contact.OfficialPerson == null)
          {
            this.CollisionHandler.Collision("Не указано должностное лицо в элементе Visa.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(v.Contact)),
            optionalSkip: false);
            continue;
          }
          var dep = this.GetOfficialPerson(v.Contact);
          if (dep is null)
            this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Visa.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(v.Contact)),
            optionalSkip: false);
          else
          {
            // The visa row is added first. The date and note are then set only when the package
            // supplies them.
            var rv = docHlp.Append_REF_VISA(dep.Ref);
            if (v.SignDate.HasValue)
              rv.VISA_DATE = v.SignDate.Value;
            // An empty or missing VisaInfo leaves NOTE unset. Otherwise it is checked against 2000
            // characters.
            if (!String.IsNullOrEmpty(v.VisaInfo))
              rv.NOTE = this.ValidateLength(v.VisaInfo, 2000, "Примечание к визе");
          }
        }
      }
    }
    /// <summary>
    /// Writers are allowed only on outgoing cards, and only from the owner organization. Unlike on
    /// projects, a department may stand in for an official person.
    /// </summary>
    private void ImportExec(DOC_RC_Helper docHlp, List<Writer> list)
    {
      foreach (var w in list)
      {
        if (docHlp.DocRc.KIND_DOC != KIND_DOC.OUTGOING)
        {
          this.CollisionHandler.Collision("Элемент Document/Writer не допустим для РК этого типа.",
            string.Format("Тип РК: \"{0}\", Исполнитель: \"{1}\".", FormatKindDoc(docHlp.DocRc.KIND_DOC), this.FormatContact(w.Contact)),
            optionalSkip: false);
          continue;
        }

        var org = this.GetOrganization(w.Contact);
        if (org is null)
          this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Writer.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
            optionalSkip: false);
        else
        {
          if (org.DUE != this.OwnerOrgDUE)
          {
            this.CollisionHandler.Collision("Исполнитель документа не из текущей организации.",
            string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
            optionalSkip: false);
            continue;
          }
          DEPARTMENT_Entity dep;
          // An official person takes priority. If neither a person nor a department is given, the
          // writer is reported and skipped.
          if (w.Contact.OfficialPerson != null)
          {
            dep = this.GetOfficialPerson(w.Contact);
            if (dep is null)
            {
              this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Writer.",
              string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
              optionalSkip: false);
              continue;
            }
          }
          else if (w.Contact.Department != null)
          {
            dep = this.GetDepartment(w.Contact);
            if (dep is null)
            {
              this.CollisionHandler.Collision("Не найдено подразделение, заданное в элементе Writer.",
              string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
              optionalSkip: false);
              continue;
            }
          }
          else
          {
            this.CollisionHandler.Collision("Не указаны ни подразделение, ни должностное лицо в элементе Writer.",
              string.Format("Контакт: \"{0}\".", this.FormatContact(w.Contact)),
              optionalSkip: false);
            continue;
          }

          docHlp.Append_DOC_EXE(dep.Ref);
        }
      }
    }
    /// <summary>
    /// Same as the project overload, but the rubrics are added to the document card.
    /// </summary>
    private void ImportRubric(DOC_RC_Helper docHlp, List<Rubric> list)
    {
      foreach (var r in list)
      {
        var rubric = this.GetClassif<RUBRIC_CL_Entity>(r.LID, r.UID, r.Name);
        if (rubric is null)
          this.CollisionHandler.Collision("Не найдена рубрика по значениям элемента Document/Rubric.",
            string.Format("LID: \"{0}\", UID: \"{1}\", Name: \"{2}\".", r.LID, r.UID, r.Name),
            optionalSkip: false);
        else
          docHlp.Append_REF_RUBRIC(rubric.Ref);
      }
    }
    /// <summary>
    /// Each Addressee becomes a REF_SEND row, or a DOC_WHO row for internal recipients, or is
    /// reported when it cannot be resolved.
    /// </summary>
    private void ImportSendAndWho(DOC_RC_Helper docHlp, List<Addressee> list)
    {
      foreach (var a in list)
      {
        if (a.Contact != null)
        {
          var org = this.GetOrganization(a.Contact);
          if (org is null)
            this.CollisionHandler.Collision("Не найдена организация, заданная в элементе Addressee.",
              string.Format("Контакт: \"{0}\".", this.FormatContact(a.Contact)),
              optionalSkip: false);
          else
          {
            // An organization with a department-tree counterpart is handled as internal. With no
            // link, it is handled as an outside contact.
            var depOrg = ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE);
            if (depOrg == null)
            {
              // The outside contact row is created before the name checks, so it is kept even when
              // the name is later reported as too long.
              var contact = this.GetContact(org, a.Contact);
              var rsend = docHlp.Append_REF_SEND(contact);
              var officialPerson = a.Contact.OfficialPerson;
              var dep = a.Contact.Department;
              // As on projects, SEND_PERSON is assigned only when the FIO, or else the department
              // name, is longer than SEND_PERSON_MAX_LENGTH.
              if (officialPerson != null && (string.IsNullOrEmpty(officialPerson.FIO) ? "" : officialPerson.FIO).Length > DOC_RC_Helper.SEND_PERSON_MAX_LENGTH)
                rsend.SEND_PERSON = this.ValidateLength(
                  officialPerson.FIO,
                  DOC_RC_Helper.SEND_PERSON_MAX_LENGTH,
                  "Кому (адресат)");
              else if (dep != null && (string.IsNullOrEmpty(dep.Name) ? "" : dep.Name).Length > DOC_RC_Helper.SEND_PERSON_MAX_LENGTH)
                rsend.SEND_PERSON = this.ValidateLength(
                  dep.Name,
                  DOC_RC_Helper.SEND_PERSON_MAX_LENGTH,
                  "Кому (адресат)");

              this.OnDocAddresseeImportingFire(rsend, a);
            }
            else
            {
              // For a linked organization, an official person takes priority over a department. If
              // neither is given, the addressee is reported and skipped.
              DEPARTMENT_Entity dep;
              if (a.Contact.OfficialPerson != null)
              {
                dep = this.GetOfficialPerson(a.Contact);
                if (dep is null)
                {
                  this.CollisionHandler.Collision("Не найдено должностное лицо, заданное в элементе Addressee.",
                  string.Format("Контакт: \"{0}\".", this.FormatContact(a.Contact)),
                  optionalSkip: false);
                  continue;
                }
              }
              else if (a.Contact.Department != null)
              {
                dep = this.GetDepartment(a.Contact);
                if (dep is null)
                {
                  this.CollisionHandler.Collision("Не найдено подразделение, заданное в элементе Addressee.",
                  string.Format("Контакт: \"{0}\".", this.FormatContact(a.Contact)),
                  optionalSkip: false);
                  continue;
                }
              }
              else
              {
                this.CollisionHandler.Collision("Не указаны ни подразделение, ни должностное лицо в элементе Addressee.",
                  string.Format("Контакт: \"{0}\".", this.FormatContact(a.Contact)),
                  optionalSkip: false);
                continue;
              }
              // For example, a department of the owner organization on an INCOMING card becomes a
              // DOC_WHO recipient and raises no event. The same department on an OUTGOING card
              // becomes a REF_SEND row.
              if (org.DUE == this.OwnerOrgDUE && (docHlp.DocRc.KIND_DOC == KIND_DOC.INCOMING || docHlp.DocRc.KIND_DOC == KIND_DOC.LETTER))
              {
                docHlp.Append_DOC_WHO(dep.Ref);
              }
              else
              {
                var rsend = docHlp.Append_REF_SEND(dep.Ref);
                this.OnDocAddresseeImportingFire(rsend, a);
              }
            }
          }
        }
        else if (a.PrivatePerson != null)
        {
          // A private person must already match a citizen. Otherwise nothing is added.
          var ctz = this.GetCitizen(a.PrivatePerson);
          if (ctz is null)
            this.CollisionHandler.Collision("Не найден гражданин, заданный в элементе Addressee.",
              string.Format("Гражданин: \"{0}\".", a.PrivatePerson.FIO),
              optionalSkip: false);
          else
          {
            var rsend = docHlp.Append_REF_SEND(ctz);
            this.OnDocAddresseeImportingFire(rsend, a);
          }
        }
        else
          this.CollisionHandler.Collision("Элемент Document/Addressee не содержит ни элемент Contact, ни элемент PrivatePerson.", null, optionalSkip: false);
      }
    }
    /// <summary>
    /// Raises OnDocAddresseeImporting only when there are subscribers.
    /// </summary>
    private void OnDocAddresseeImportingFire(REF_SEND_Entity send, Addressee addressee)
    {
      this.OnDocAddresseeImporting?.Invoke(send, addressee);
    }
    /// <summary>
    /// Attaches Document/File entries to the document card, checked against the DOC_RC constraints
    /// of its document group. Each accepted file also gets the user's file flags.
    /// </summary>
    private void ImportDocFiles(DOC_RC_Helper docHlp, List<DeloFile> files)
    {
      var frh = new DGFileConstraintHelper()
      {
        Category = "DOC_RC",
        DueDocGroup = docHlp.DocRc.DUE_DOCGROUP
      };
      foreach (var file in files)
      {
        if (file.ResourceID == null)
        {
          this.CollisionHandler.Collision("Элемент Document/File не имеет ссылки на ресурс с содержимым файла.",
            string.Format("Файл: \"{0}\".", file.Description),
            optionalSkip: false);
          continue;
        }

        // Exactly one resource must carry the file's ResourceID, otherwise Single throws.
        var fileRes = Passport.GetResourceList().Single(r => r.UID == file.ResourceID);
        var resourceSize = this.GetResourceSize(fileRes.UniqueName);
        if (resourceSize == null)
        {
          this.CollisionHandler.Collision("Элемент Header/ResourceList/Resource ссылается на отсутствующий в пакете ресурс.",
            string.Format("UniqueName: \"{0}\".", fileRes.UniqueName),
            optionalSkip: false);
          continue;
        }

        var fileItem = new FileItem()
        {
          Isn = file.ResourceID.Value,
          Name = file.Extension,
          isNew = true,
          Size = RefFileHelper.CalculateRefFileSize(resourceSize.Value)
        };
        // The checks run in order: extension, size, then AppendItem. Only the first failure is
        // reported.
        if (!frh.CheckFileExt(fileItem))
          this.CollisionHandler.Collision("Файл с таким расширением не разрешен к добавлению.",
            string.Format("Description: \"{0}\", Extension: \"{1}\".", file.Description, file.Extension),
              optionalSkip: false);
        else if (!frh.CheckFileSize(fileItem))
          this.CollisionHandler.Collision("Размер добавляемого файла превышает дозволенный.",
            string.Format("Description: \"{0}\", Size: \"{1}\".", file.Description, fileItem.Size),
              optionalSkip: false);
        else if (!frh.AppendItem(fileItem))
          this.CollisionHandler.Collision("Файл не удовлетворяет ограничениям на добавляемые файлы РК.",
            string.Format("Description: \"{0}\".", file.Description),
              optionalSkip: false);
        else
        {
          var rf = docHlp.Append_REF_FILE(file.Extension);
          rf.DESCRIPTION = file.Description;

          this.SetFileContents(rf, fileRes.UniqueName);
          // Each flag is 1 only when the user's parameter is true. With no User, both are 0.
          rf.DONTDEL_FLAG = this.User?.Parms.FileDontDel == true ? 1 : 0;
          rf.LOCK_FLAG = this.User?.Parms.FileLock == true ? 1 : 0;
          this.ImportEds(docHlp, file, rf);
        }
      }
    }
    /// <summary>
    /// Imports the electronic signatures of one file onto the given file row. The helper may be a
    /// document, project or resolution helper.
    /// </summary>
    private void ImportEds(IFileHelper fileHlp, DeloFile file, REF_FILE_Entity rf)
    {
      foreach (var eds in file.EDS)
      {
        // A signature with no resource reference, or whose resource is missing from the package,
        // is reported and skipped. The file itself is kept.
        if (eds.ResourceID == null)
        {
          this.CollisionHandler.Collision("Элемент File/EDS не имеет ссылки на ресурс с содержимым ЭП.",
            string.Format("Файл: \"{0}\".", file.Description),
            optionalSkip: false);
          continue;
        }

        // Exactly one resource must carry the signature's ResourceID, otherwise Single throws.
        var fileRes = Passport.GetResourceList().Single(r => r.UID == eds.ResourceID);
        var resourceSize = this.GetResourceSize(fileRes.UniqueName);
        if (resourceSize == null)
        {
          this.CollisionHandler.Collision("Элемент Header/ResourceList/Resource ссылается на отсутствующий в пакете ресурс.",
            string.Format("UniqueName: \"{0}\".", fileRes.UniqueName),
            optionalSkip: false);
          continue;
        }

        // The signature row is linked to rf through its Ref, so rf must already exist on the card.
        var fileEds = fileHlp.Append_REF_FILE_EDS(rf.Ref);
        this.SetFileEdsContents(fileEds, fileRes.UniqueName);
        // The certificate owner is checked against
        // REF_FILE_EDS_Helper.CERTIFICATE_OWNER_MAX_LENGTH. KindID is stored through an int? cast.
        fileEds.CERTIFICATE_OWNER = this.ValidateLength(eds.Certificate, REF_FILE_EDS_Helper.CERTIFICATE_OWNER_MAX_LENGTH, "Сертификат");
        fileEds.SIGNING_DATE = eds.Date;
        fileEds.ISN_SIGN_KIND = (int?)eds.KindID;
        fileEds.SIGN_TEXT = eds.Type;
      }
    }
    /// <summary>
    /// Loads the signature content from the package into the signature row. Unlike GetResourceSize,
    /// a missing resource throws here rather than returning null.
    /// </summary>
    private void SetFileEdsContents(REF_FILE_EDS_Entity fileEds, string resourceName)
    {
      var resObject = GetResourceContent(resourceName);
      if (resObject == null) throw AppTrace.Err("Не найдено содержимое ресурса: {0}.", resourceName);

      // A string is passed on as-is to RefFileHelper.SetContents. A byte array is wrapped in a
      // MemoryStream. Any other type throws.
      if (resObject is string)
        RefFileHelper.SetContents(fileEds, (string)resObject);
      else if (resObject is byte[])
        RefFileHelper.SetContents(fileEds, new MemoryStream((byte[])resObject));
      else
        throw AppTrace.Err("Недопустимый тип данных содержимого ресурса: {0}.", resObject.GetType());
    }
    /// <summary>
    /// Loads resource content into a file row using the same type rules as SetFileEdsContents. A
    /// null resource throws.
    /// </summary>
    private void SetFileContents(REF_FILE_Entity rf, string resourceName)
    {
      var resObject = GetResourceContent(resourceName);
      if (resObject == null) throw AppTrace.Err("Не найдено содержимое ресурса: {0}.", resourceName);

      if (resObject is string)
        RefFileHelper.SetContents(rf, (string)resObject);
      else if (resObject is byte[])
        RefFileHelper.SetContents(rf, new MemoryStream((byte[])resObject));
      else
        throw AppTrace.Err("Недопустимый тип данных содержимого ресурса: {0}.", resObject.GetType());
    }
    /// <summary>
    /// Gives the resource's size in bytes. For a string, that is the length of the file at that
    /// path; for a byte array, its length. Null means the resource is missing, and callers report
    /// that.
    /// </summary>
    private long? GetResourceSize(string resourceName)
    {
      var resObject = GetResourceContent(resourceName);
      // For a string that names no existing file, FileInfo.Length throws FileNotFoundException
      // instead of returning null.
      if (resObject == null)
        return null;
      else if (resObject is string)
        return new FileInfo(((string)resObject)).Length;
      else if (resObject is byte[])
        return ((byte[])resObject).Length;
      else
        throw AppTrace.Err("Недопустимый тип данных содержимого ресурса: {0}.", resObject.GetType());
    }
    /// <summary>
    /// Only authors with a Contact are read. An organization or contact that cannot be resolved is
    /// skipped without a collision.
    /// </summary>
    private void ImportCorresp(DOC_RC_Helper docHlp, List<DocumentAuthor> list)
    {
      foreach (var author in list.Where(a => a.Contact != null))
      {
        var org = this.GetOrganization(author.Contact);
        if (org != null)
        {
          var contact = this.GetContact(org, author.Contact);
          if (contact != null)
          {
            // The author is added as a correspondent. Its outgoing date and number are copied
            // whenever RegistrationInfo is present, with the number checked against 64 characters.
            var rc = docHlp.Append_REF_CORRESP(contact, 1);
            if (author.RegistrationInfo != null)
            {
              rc.CORRESP_DATE = author.RegistrationInfo.Date;
              rc.CORRESP_NUM = ValidateLength(author.RegistrationInfo.Number, 64, "Исх. № документа");
            }
            var officialPerson = author.Contact.OfficialPerson;
            var dep = author.Contact.Department;
            // CORRESP_SIGN is assigned only in these two cases: a FIO longer than 64 characters,
            // or, failing that, a department name longer than 255 characters. Both are checked
            // against 255.
            if (officialPerson != null && (officialPerson.FIO ?? "").Length > 64)
              rc.CORRESP_SIGN = ValidateLength(officialPerson.FIO, 255, "Подписал исх. документ");
            else if (dep != null && (dep.Name ?? "").Length > 255)
              rc.CORRESP_SIGN = ValidateLength(dep.Name, 255, "Подписал исх. документ");
          }
        }
      }
    }
    /// <summary>
    /// Marks the letter anonymous when it has no authors. Each author that matches a citizen is
    /// added as a letter author, and the rest are skipped without a collision.
    /// </summary>
    private void ImportLetter(DOC_RC_Helper docHlp, List<DocumentAuthor> list)
    {
      // For example, an empty author list gives ANONIM = 1, while one or more authors give 0, even
      // if none of them matches a citizen.
      docHlp.DocRc.ANONIM = list.Any() ? 0 : 1;
      foreach (var da in list)
      {
        var c = this.GetCitizen(da.PrivatePerson);
        if (c != null)
          docHlp.Append_REF_LETTER(c);
      }
    }
    /// <summary>
    /// Authors of an outgoing document are split by whether their organization is linked into the
    /// department tree. Unresolved authors are skipped without a collision.
    /// </summary>
    private void ImportSignAndSoisp(DOC_RC_Helper docHlp, List<DocumentAuthor> list)
    {
      foreach (var author in list)
      {
        var org = this.GetOrganization(author.Contact);
        if (org != null)
        {
          // For a linked organization, the official person is looked up under that link and added
          // as a signer.
          var depOrg = ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE);
          if (depOrg != null)
          {
            var dep = this.GetOfficialPerson(author.Contact, depOrg);
            if (dep != null)
            {
              var rs = docHlp.Append_DOC_SIGN(dep.Ref);
              // The signing date is copied only when it is flagged as specified.
              if (author.RegistrationInfo != null && author.RegistrationInfo.DateSpecified)
                rs.SIGN_DATE = author.RegistrationInfo.Date;
            }
          }
          else
          {
            var contact = this.GetContact(org, author.Contact);
            if (contact != null)
            {
              // An unlinked organization is added through its contact. Its date and number are
              // copied whenever RegistrationInfo is present.
              var rs = docHlp.Append_REF_SOISP(contact);
              if (author.RegistrationInfo != null)
              {
                rs.SOISP_DATE = author.RegistrationInfo.Date;
                rs.SOISP_NUM = this.ValidateLength(author.RegistrationInfo.Number, 64, "Исх. № документа");
              }
              var officialPerson = author.Contact.OfficialPerson;
              var dep = author.Contact.Department;
              if (officialPerson != null && (officialPerson.FIO ?? "").Length > 64)
                rs.SOISP_PERSON = this.ValidateLength(officialPerson.FIO, 255, "Подписал исх. документ");
              else if (dep != null && (dep.Name ?? "").Length > 255)
                rs.SOISP_PERSON = this.ValidateLength(dep.Name, 255, "Подписал исх. документ");
            }
          }
        }
      }
    }
    /// <summary>
    /// Turns a card kind into its Russian label for collision messages.
    /// </summary>
    private string FormatKindDoc(KIND_DOC kindDoc)
    {
      switch (kindDoc)
      {
        case KIND_DOC.INCOMING:
          return "Входящий";
        case KIND_DOC.LETTER:
          return "Письмо гражданина";
        case KIND_DOC.OUTGOING:
          return "Исходящий";
        case KIND_DOC.PROJECT:
          return "Проект";
        case KIND_DOC.RESOLUTION:
          return "Резолюция";
        default:
          // Kinds without a label appear as their number; for example, a value of 7 becomes "7".
          return ((int)kindDoc).ToString();
      }
    }
    /// <summary>
    /// Код DUE текущей организации.
    /// </summary>
    public string OwnerOrgDUE => this._ownerOrganizationRef?.DUE;

    /// <summary>
    /// Получить вид подписи по строке.
    /// </summary>
    /// <param name="source">Строка значения вида подписи.</param>
    /// <returns>Код вида подписи.</returns>
    public static long? GetSignKind(string source)
    {
      // The query matches the sign-kind classifier by name against source.
      var q = new Query<SIGN_KIND_CL_Entity>();
      q.TextCriterion(sk => sk.CLASSIF_NAME, source, true);
      // Returns the ISN_LCLASSIF of the first match, or the default of that type when nothing
      // matches.
      return EntityHelper.SearchRef<SIGN_KIND_CL_Ref>(q.SA).Select(sk => sk.ISN_LCLASSIF).FirstOrDefault();
    }

    /// <summary>
    /// Gives the text of every collision collected by CollisionHandler during import.
    /// </summary>
    internal string GetCollisionLog()
    {
      return this.CollisionHandler.CollisionLog.ToString();
    }
  }
# endregion
}
#pragma warning restore 1591
