/*
 * Takes incoming SEV message folders and registers or updates registration cards and projects from
 * them. It also builds outgoing message folders from cards and projects, and records the outcome
 * of sending them. Each public entry point opens a transaction on WorkContext.Current.Head,
 * commits on success and rolls back on failure; MarkSendDocumentResult logs the failure instead of
 * rethrowing it. On the incoming path, DocInfo.xml is read from the message folder and passed to a
 * fill helper, which creates or changes the card and collects UIDs into a list. CreateSubscription
 * or UpdateSubscription then stores that list in a SEV_SUBSCRIBE row keyed by card, sending
 * participant and owner. On the outgoing path, a builder exports the card under a fresh return ID
 * and writes its files and DocInfo into a new folder; the Mark methods then update the send rows
 * and append a SEV report entry.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.Utils;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;

namespace Briraria.Delo.Sev.Service
{
  /// <summary>
  /// Хэлпер для работы с Message
  /// </summary>
  public static class DocumentMessageHelper
  {
    #region Общие методы
    /// <summary>
    /// Inserts a new SEV_SUBSCRIBE row for a card received from the participant whose UID is the
    /// sender organization's UID. DocumentList must hold exactly one main document, because Single
    /// throws on zero or several. The row is saved through its own Changes object, so it joins
    /// whatever transaction the caller has open.
    /// </summary>
    static void CreateSubscription( DocumentInfo docInfo, long isnDoc, int kindDoc, string dueOwner,
        List<string> uidList )
    {
      // The same Changes object allocates the new ISN from sequence "SEQ_CLASSIF" and later saves
      // the row.
      Changes changes = new Changes();

      string participantUID = docInfo.Header.Sender.Contact.Organization.UID;

      SEV_PARTICIPANT_Entity participant = ParticipantHelper.ParticipantByUID( participantUID );

      // Number, date, group and UIDs of the subscription are copied from this main document only.
      Document mainDoc = docInfo.DocumentList.Document.Single( d => d.MainDocument == true );

      SEV_SUBSCRIBE_Entity newSubscribe = EntityUpdateHelper.CreateEmpty<SEV_SUBSCRIBE_Entity>();

      newSubscribe.ISN_SUBSCRIBE = changes.CreateISN( "SEQ_CLASSIF" );
      newSubscribe.ISN_DOC = isnDoc;
      newSubscribe.KIND_DOC = kindDoc;
      newSubscribe.DUE_OWNER_ORGANIZ = dueOwner;
      newSubscribe.PARTICIPANT_ISN = participant.ISN_LCLASSIF;
      newSubscribe.RETURN_ID = docInfo.Header.ReturnID;
      newSubscribe.EDMS_NAME = docInfo.Header.Sender.EDMS.Name;
      newSubscribe.EDMS_VERSION = docInfo.Header.Sender.EDMS.Version;
      newSubscribe.EDMS_UID = docInfo.Header.Sender.EDMS.UID;
      newSubscribe.DOC_UID = mainDoc.UID;
      newSubscribe.DOC_VERSION_UID = mainDoc.VersionUID;
      newSubscribe.DOC_NUMBER = mainDoc.RegistrationInfo.Number;
      newSubscribe.DOC_DATE = mainDoc.RegistrationInfo.Date;
      newSubscribe.DOC_GROUP = mainDoc.Group.Name;
      newSubscribe.DOC_GROUP_UID = mainDoc.Group.UID;
      // The UID list goes into exactly one of two columns, chosen by document type: VISA_SIGN_UIDS
      // for OutputIncoming, TASKS_UIDS otherwise. The other column stays null. For example,
      // ["a","b"] is stored as "a,b", and an empty list is stored as "".
      newSubscribe.VISA_SIGN_UIDS = mainDoc.Type == DocumentType.OutputIncoming ? string.Join( ",", uidList ) : null;
      newSubscribe.TASKS_UIDS = mainDoc.Type == DocumentType.OutputIncoming ? null : string.Join( ",", uidList );

      // Copies the message's Include flags onto the row; it must run before Put and Save for the
      // flags to be stored.
      new SEV_SUBSCRIBE_Helper( newSubscribe ).BuildSubscription( docInfo.Subscriptions );

      changes.Put( newSubscribe );
      changes.Save();
    }

    /// <summary>
    /// Looks up the subscription for this card, sending participant and owner and merges the new
    /// UIDs into it. If no row matches, it creates one instead. SingleOrDefault throws if more than
    /// one row matches.
    /// </summary>
    static void UpdateSubscription(
      DocumentInfo docInfo,
      long isnDoc,
      int kindDoc,
      string dueOwner,
      List<string> uidList )
    {
      Document mainDoc = docInfo.DocumentList.Document.Single( d => d.MainDocument == true );

      string participantUID = docInfo.Header.Sender.Contact.Organization.UID;

      SEV_PARTICIPANT_Entity participant = ParticipantHelper.ParticipantByUID( participantUID );

      Query<SEV_SUBSCRIBE_Entity> query = new Query<SEV_SUBSCRIBE_Entity>( LoadMode.List );
      query.SetCriterion( ss => ss.ISN_DOC, isnDoc );
      query.SetCriterion( ss => ss.PARTICIPANT_ISN, participant.ISN_LCLASSIF );
      query.SetCriterion( ss => ss.DUE_OWNER_ORGANIZ, dueOwner );

      SEV_SUBSCRIBE_Entity subscribe = EntityHelper.Search( query ).SingleOrDefault();
      if( subscribe == null )
      {
        // With no existing row, the full creation path runs, so header and EDMS fields are filled
        // only in that case.
        CreateSubscription( docInfo, isnDoc, kindDoc, dueOwner, uidList );
        return;
      }


      // The column is picked by document type, as on creation. The stored comma list is split and
      // unioned with the new UIDs, which drops duplicates and keeps first-seen order: "a,b" plus
      // ["b","c"] becomes "a,b,c".
      if( mainDoc.Type == DocumentType.OutputIncoming )
      {
        string[] visaSignUID =
          subscribe.VISA_SIGN_UIDS != null
            ? subscribe.VISA_SIGN_UIDS.Split( ',' )
            : new string[0];
        subscribe.VISA_SIGN_UIDS = string.Join( ",", visaSignUID.Union( uidList ) );
      }
      else
      {
        string[] taskUID =
          subscribe.TASKS_UIDS != null
            ? subscribe.TASKS_UIDS.Split( ',' )
            : new string[0];

        subscribe.TASKS_UIDS = string.Join( ",", taskUID.Union( uidList ) );
      }

      // Only RETURN_ID is refreshed from the new message header; the EDMS and document fields keep
      // the values written at creation.
      subscribe.RETURN_ID = docInfo.Header.ReturnID;

      // The Include flags are overwritten with those of the current message, not merged.
      new SEV_SUBSCRIBE_Helper( subscribe ).BuildSubscription( docInfo.Subscriptions );

      Changes changes = new Changes();
      changes.Put( subscribe );
      changes.Save();
    }

    /// <summary>
    /// Maps each of the 13 Subscriptions sections to its SEV_SUBSCRIPTION kind through its Include
    /// flag. Every section object must be non-null, or the property access throws.
    /// </summary>
    static void BuildSubscription( this SEV_SUBSCRIBE_Helper helper, Subscriptions subscriptions )
    {
      helper.SetSubscription( SEV_SUBSCRIPTION.Receive, subscriptions.Reception.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.Register, subscriptions.Registration.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.Forwarding, subscriptions.Forwarding.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.Consideration, subscriptions.Consideration.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.Report, subscriptions.Report.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.Redirect, subscriptions.Redirection.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.Answer, subscriptions.Answer.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.VisaDirection, subscriptions.VisaDirection.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.SignDirection, subscriptions.SignDirection.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.VisaInformation, subscriptions.VisaInformation.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.SignInformation, subscriptions.SignInformation.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.ProjectRegistrationSubscription, subscriptions.ProjectRegistrationSubscription.Include );
      helper.SetSubscription( SEV_SUBSCRIPTION.AddresseeRegSubscription, subscriptions.AddresseeRegSubscription.Include );
    }

    /// <summary>
    /// Создать Envelope
    /// </summary>
    /// <param name="participantID"></param>
    /// <param name="messageDirectory"></param>
    /// <param name="subject"></param>
    /// <param name="body"></param>
    /// <returns></returns>
    public static Envelop CreateEnvelope( long participantID, string messageDirectory, string subject, string body = null )
    {
      // The participant is loaded by ISN; a missing record ends the call with a LogicTrace error.
      SEV_PARTICIPANT_Entity participant = new SEV_PARTICIPANT_Ref( participantID ).Entity;
      if( participant == null )
        throw LogicTrace.Err( "Не найдена запись участника СЭВ с идентификатором {0}", participantID );

      // The channel's ISN, as a string, becomes the envelope channel. The certificate comes from
      // the participant organization's special contact, and encryption follows the participant's
      // CRYPT flag.
      SEV_CHANNEL_Entity channel = participant.CHANNEL_Ref.Entity;
      ORGANIZ_CL_Entity organiz = participant.ORGANIZ_Ref.Entity;

      return new Envelop()
      {
        Address = participant.ADDRESS,
        MessageDir = messageDirectory,
        Channel = channel.ISN_LCLASSIF.ToString(),
        Subject = subject,
        Encrypt_flag = participant.CRYPT,
        Certificate = organiz.SpecContact.ID_CERTIFICATE,
        Body = body
      };
    }
    #endregion

    #region Документы

    /// <summary>
    /// Создать поручение или исходящий документ из сообщения
    /// </summary>
    /// <param name="messageDirectory"></param>
    /// <param name="dueDocGroup"></param>
    /// <param name="receiveRule"></param>
    /// <param name="dueOwner"></param>
    /// <param name="dueSender"></param>
    /// <param name="collisionCode"></param>
    public static void RegisterDocument( string messageDirectory, string dueDocGroup, string receiveRule,
              string dueOwner, string dueSender, int? collisionCode )
    {
      // Inputs are resolved before the transaction starts. The message kind is the document
      // group's RC_TYPE, and .Value throws if that is null. The receive rule XML supplies the
      // ScriptConfig for the fill helper.
      DEPARTMENT_Entity ownerLink = ClassifHelper.GetDepartmentLinkFromOrganization( dueOwner );
      ORGANIZ_CL_Ref sender = new ORGANIZ_CL_Ref( dueSender );
      ReceiveDocumentRule rule = receiveRule.DeserializeFromXml<ReceiveDocumentRule>();
      DOCGROUP_CL_Ref docGroupRef = new DOCGROUP_CL_Ref( dueDocGroup );
      int kindDoc = docGroupRef.Entity.RC_TYPE.Value;

      IHead head = WorkContext.Current.Head;
      // One transaction covers both card registration and subscription creation, so a failure in
      // either rolls back both.
      head.BeginDbTran();
      try
      {
        // The message folder must contain DocInfo.xml; that file is the only source of card data
        // here.
        string xmlPath = Path.Combine( messageDirectory, "DocInfo.xml" );
        DocumentInfo docInfo = XmlSerializationHelper.DeserializeFromFile<DocumentInfo>( xmlPath, SevSerializer.DocInfoSerializer );

        DocumentRegistrationFillHelper regHelper =
          new DocumentRegistrationFillHelper( docInfo, dueDocGroup, rule.ScriptConfig,
            messageDirectory, ownerLink, sender, collisionCode.GetValueOrDefault() );
        List<string> uidList = new List<string>();
        // Register returns the ISN of the new card and fills uidList, which then becomes the
        // subscription's visa/sign or task UID list.
        long isnDocRc = regHelper.Register( uidList );
        CreateSubscription( docInfo, isnDocRc, kindDoc, dueOwner, uidList );

        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }
    }

    /// <summary>
    /// Works like RegisterDocument but changes the existing card docID, and returns the fill
    /// helper's update result.
    /// </summary>
    public static SevDocumentUpdateResult UpdateDocument( string messageDirectory, string dueDocGroup, string config,
      string dueOwner, string dueSender, long docID, int? collisionCode )
    {
      DEPARTMENT_Entity ownerLink = ClassifHelper.GetDepartmentLinkFromOrganization( dueOwner );
      ORGANIZ_CL_Ref sender = new ORGANIZ_CL_Ref( dueSender );

      int kindDoc = new DOCGROUP_CL_Ref( dueDocGroup ).Entity.RC_TYPE.Value;

      ReceiveDocumentRule rule;
      bool useDocGroupSequence = false;

      // Without a config, a default rule is used and useDocGroupSequence is true. With a config,
      // the rule is deserialized and the flag stays false.
      if( string.IsNullOrEmpty( config ) )
      {
        rule = new ReceiveDocumentRule();
        useDocGroupSequence = true;
      }
      else
      {
        rule = config.DeserializeFromXml<ReceiveDocumentRule>();
      }
      SevDocumentUpdateResult result = null;
      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();
      try
      {
        string xmlPath = Path.Combine( messageDirectory, "DocInfo.xml" );
        DocumentInfo xmlDocInfo = XmlSerializationHelper.DeserializeFromFile<DocumentInfo>( xmlPath, SevSerializer.DocInfoSerializer );

        UpdateDocumentFillHelper updateHelper =
          new UpdateDocumentFillHelper( docID, xmlDocInfo, rule.ScriptConfig, messageDirectory, ownerLink, sender, useDocGroupSequence, collisionCode.GetValueOrDefault() );
        List<string> uidList = new List<string>();
        result = updateHelper.Update( uidList );
        // If this owner and participant have no subscription for the card yet, UpdateSubscription
        // creates one.
        UpdateSubscription( xmlDocInfo, docID, kindDoc, dueOwner, uidList ); 
        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }

      return result;
    }

    /// <summary>
    /// Создать сообщение по регистрационной карточке
    /// </summary>
    /// <param name="claim">
    /// Описание сообшения
    /// </param>
    /// <param name="outDirectory">
    /// Директория для хранения файлов сообщение (*.xml + файлы документов)
    /// </param>
    /// <returns>Полный путь на результирующую папку</returns>
    /// <remarks>
    /// Необходимо писать атрибуты сообщения так чтобы результат имел необходимое количество
    /// ReferenceDocs и (зависит от атрибутов claim) относящихся к ним файлов в форматах WinWord|ODF
    /// </remarks>
    public static string MakeDocumentMessage( Claim claim, string outDirectory )
    {
      /*Создаем сообщение*/
      string returnID = Guid.NewGuid().ToString( "N" );
      ORGANIZ_CL_Ref organiz = new ORGANIZ_CL_Ref( claim.Sender.DUE );
      // LoadOptions.Reload makes the card come from the database rather than any copy already
      // loaded.
      DOC_RC_Entity doc = EntityHelper.Load<DOC_RC_Entity>( new DOC_RC_Ref( claim.DocRc.ISN_DOC ), LoadOptions.Reload );

      // Создаем папку
      string fileFolder = FolderNameHelper.GetFolderName( doc );

      // The folder name is derived from the card; Directory.CreateDirectory also succeeds when the
      // folder already exists.
      DirectoryInfo di = Directory.CreateDirectory( Path.Combine( outDirectory, fileFolder ) );
      // The file action factory gets both the folder and the claim, so the claim's attributes
      // decide which files are written.
      DocumentExportFileActionFabric fileActionFabric = new DocumentExportFileActionFabric( di.FullName, claim );

      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();

      try
      {
        // An incoming-kind card with no signers is rejected with SevLogicException code -1 before
        // anything is exported; the catch below rolls back.
        if( doc.KIND_DOC == KIND_DOC.DOCUMENT_INCOMING 
            && doc.DOC_SIGN_List.Count == 0 )
        {
          throw new SevLogicException( "В документе не заполнен реквизит \"Подписал\".", -1 );
        }

        // The builder steps run in this fixed order, and Save comes last, so the DocInfo written
        // to disk reflects every change made before it.
        DocInfoBuilder docInfoBuilder = new DocInfoBuilder( organiz );
        docInfoBuilder.ExportBuilder.Export( doc );

        /* Создаем уникальный идентификатор для DocInfo и заполняем структуру Header */
        docInfoBuilder.BuildHeader( returnID, doc, claim );

        /*Записываем в ретурн подсистемы*/
        docInfoBuilder.Passport.Subscriptions = claim.Subscriptions;
        // Extra information and encrypted-file entries are adjusted per the claim before file
        // contents are exported.
        docInfoBuilder.RemoveExtraInfo( claim );
        docInfoBuilder.OverrideEncryptedFiles( claim );

        // File contents are written into the folder through the actions the factory creates for
        // this claim.
        docInfoBuilder.ExportBuilder.ExportFileContents( fileActionFabric.Create() );

        /*Создаем уникальные идентификаторы по всему сообщению*/
        docInfoBuilder.CreateRequiredUID();
        // UIDs are generated across the message first, and only then are local IDs stripped.
        docInfoBuilder.RemoveAllLID();
        docInfoBuilder.CreateExpansion();

        // DocInfo is written into the message folder with the shared DocInfo serializer.
        docInfoBuilder.ExportBuilder.Save( di.FullName, SevSerializer.DocInfoSerializer );
        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }
      // Only the folder path is returned; the generated return ID exists solely in the written
      // header.
      return di.FullName;
    }

    /// <summary>
    /// Отметить в БД результат отправки электронного документа
    /// </summary>
    /// <param name="claim">Claim отправленного сообщения</param>
    /// <param name="returnID">ID отправленного сообщения</param>
    /// <param name="errorMessage">Сообщение об ошибке, для отметки неуспешного результата</param>
    public static void MarkSendDocumentResult( Claim claim, string returnID, string errorMessage )
    {
      // The delivery ISN from system parameters is stamped on every send row that succeeds.
      long deliveryID = SysContext.Current.SYS_PARMS.SystemParms.SEV_ISN_DELIVERY;
      DateTime now = DateTime.Now;
      // The same minute-precision timestamp goes into SEND_DATE, EVENT_DATE and the report text;
      // for example, 14:37:52 becomes 14:37:00.
      now = new DateTime( now.Year, now.Month, now.Day, now.Hour, now.Minute, 0 ); //Обрезая секунды

      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();

      try
      {
        // The named DB lock "MarkSevSendDocumentResult" is taken inside the transaction, before
        // the card is loaded for edit.
        WorkContext.Current.Head.GetDBLock( "MarkSevSendDocumentResult" );
        DOC_RC_Helper docHelper = new DOC_RC_Helper()
        {
          DocRc = EntityHelper.LoadForEdit<DOC_RC_Entity>( new DOC_RC_Ref( claim.DocRc.ISN_DOC ) )
        };

        // The card is put into Changes so that the edited REF_SEND rows and the appended report
        // are saved together at the end.
        docHelper.Changes = new Changes();
        docHelper.Changes.Put( docHelper.DocRc );

        ORGANIZ_CL_Ref organiz = null;

        // Only the card's REF_SEND rows whose ISN also appears in the claim's RefSendList are
        // touched.
        foreach( var refSend in
          from docRefSend in docHelper.DocRc.REF_SEND_List
          join claimRefSend in claim.RefSendList
          on docRefSend.ISN_REF_SEND equals claimRefSend.ISN_REF_SEND
          select docRefSend )
        {
          // The report is filed against the organization of the first matching send row.
          if( organiz == null )
            organiz = refSend.ORGANIZ_Ref;
          // On success, a row gets delivery, send date, ISN_REESTR -3 and the return ID
          // association, and it is set to await a registration number when Registration is
          // subscribed. On failure, its send date is cleared and ISN_REESTR is set to 0.
          if( string.IsNullOrEmpty( errorMessage ) )
          {
            refSend.ISN_DELIVERY = deliveryID;
            refSend.SEND_DATE = now;
            refSend.ISN_REESTR = -3L;
            if( claim.Subscriptions.Registration.Include )
              refSend.ANSWER = (int)ANSWER_TYPE.AwaitRegistrationNumber;
            AssociationHelper.AssignUID( "REF_SEND.RETURN_ID", refSend.ISN_REF_SEND, returnID, null );
          }
          else
          {
            refSend.SEND_DATE = null;
            refSend.ISN_REESTR = 0L;
          }
        }

        // With no matching send rows, this throw ends in the catch below, which rolls back.
        if( organiz == null )
          throw AppTrace.Err( "Отсутствует организация-адресат" );

        SEV_REPORT_Entity report = docHelper.Append_SEV_REPORT( organiz );
        report.EVENT_DATE = now;

        if( string.IsNullOrEmpty( errorMessage ) )
        {
          // The escaped slashes keep "/" as a literal separator whatever the culture, giving
          // "dd/MM/yyyy HH:mm".
          string info = now.ToString( @"dd\/MM\/yyyy HH:mm" );
          // The "with subscription" text appears if any of these seven flags is set; the visa,
          // sign and project-registration flags are not checked here.
          info += claim.Subscriptions.Answer.Include ||
           claim.Subscriptions.Consideration.Include ||
           claim.Subscriptions.Forwarding.Include ||
           claim.Subscriptions.Reception.Include ||
           claim.Subscriptions.Redirection.Include ||
           claim.Subscriptions.Registration.Include ||
           claim.Subscriptions.Report.Include ? " С подпиской на уведомления и доклады" : " Без подписки на уведомления и доклады";
          // The sender organization's name is appended after an HTML line break.
          info += "<br/>Отправитель: " + new ORGANIZ_CL_Ref( claim.Sender.DUE ).Entity.CLASSIF_NAME;
          report.INFO = info;
          report.ISN_REPORT_EVENT = (long)REPORT_EVENT_TYPE.Sended;
        }
        else
        {
          // On failure, the report text is the timestamp, a space, then the error message.
          report.INFO = now.ToString( @"dd\/MM\/yyyy HH:mm " ) + errorMessage;
          report.ISN_REPORT_EVENT = (long)REPORT_EVENT_TYPE.Error;
        }

        report.RETURN_ID = returnID;

        docHelper.Changes.Save();

        head.Commit();
      }
      catch( Exception e )
      {
        // The rollback happens and the error goes to AppTrace.Err, but nothing is rethrown, so the
        // caller sees no exception.
        head.Rollback();
        AppTrace.Err( "Ошибка при совершении отметки результата отправки РК ISN#{0}:\r\n{1}", claim.DocRc.ISN_DOC,
          e );
      }
    }

    #endregion

    #region Проекты документов

    /// <summary>
    /// Создать поручение или исходящий документ из сообщения
    /// </summary>
    /// <param name="messageDirectory"></param>
    /// <param name="dueDocGroup"></param>
    /// <param name="receiveRule"></param>
    /// <param name="dueOwner"></param>
    /// <param name="dueSender"></param>
    public static void RegisterProject( string messageDirectory, string dueDocGroup, string receiveRule,
              string dueOwner, string dueSender )
    {
      // A project is always stored with kind Project. No collision code is taken, and the document
      // group goes straight to the fill helper.
      DEPARTMENT_Entity ownerLink = ClassifHelper.GetDepartmentLinkFromOrganization( dueOwner );
      ORGANIZ_CL_Ref sender = new ORGANIZ_CL_Ref( dueSender );
      ReceiveProjectRule rule = receiveRule.DeserializeFromXml<ReceiveProjectRule>();
      int kindDoc = (int) DocKind.Project;

      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();
      try
      {
        string xmlPath = Path.Combine( messageDirectory, "DocInfo.xml" );
        DocumentInfo docInfo = XmlSerializationHelper.DeserializeFromFile<DocumentInfo>( xmlPath, SevSerializer.DocInfoSerializer );

        ProjectRegistrationFillHelper regHelper =
          new ProjectRegistrationFillHelper( docInfo, dueDocGroup, rule.ScriptConfig,
            messageDirectory, ownerLink, sender );
        List<string> uidList = new List<string>();
        // Register returns the ISN of the new project, which keys the subscription.
        long isnPrjRc = regHelper.Register( uidList );
        CreateSubscription( docInfo, isnPrjRc, kindDoc, dueOwner, uidList );

        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }
    }

    /// <summary>
    /// Works like UpdateDocument but for project prjID, with the kind fixed to Project. An empty
    /// config again selects the default rule and group sequence.
    /// </summary>
    public static SevDocumentUpdateResult UpdateProject( string messageDirectory, string config, string dueOwner, string dueSender, long prjID, int? collisionCode )
    {
      DEPARTMENT_Entity ownerLink = ClassifHelper.GetDepartmentLinkFromOrganization( dueOwner );
      ORGANIZ_CL_Ref sender = new ORGANIZ_CL_Ref( dueSender );
      int kindDoc = (int)DocKind.Project;

      ReceiveProjectRule rule = null;
      bool useDocGroupSequence = false;

      if( string.IsNullOrEmpty( config ) )
      {
        rule = new ReceiveProjectRule();
        useDocGroupSequence = true;
      }
      else
      {
        rule = config.DeserializeFromXml<ReceiveProjectRule>();
      }
      SevDocumentUpdateResult result;
      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();
      try
      {
        string xmlPath = Path.Combine( messageDirectory, "DocInfo.xml" );
        DocumentInfo xmlDocInfo = XmlSerializationHelper.DeserializeFromFile<DocumentInfo>( xmlPath, SevSerializer.DocInfoSerializer );

        UpdateProjectFillHelper updateHelper =
          new UpdateProjectFillHelper( prjID, xmlDocInfo, rule.ScriptConfig, messageDirectory, ownerLink, sender, useDocGroupSequence, collisionCode.GetValueOrDefault() );
        List<string> uidList = new List<string>();
        result = updateHelper.Update( uidList );
        UpdateSubscription( xmlDocInfo, prjID, kindDoc, dueOwner, uidList );

        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }

      return result;
    }

    /// <summary>
    /// Создать сообщение по регистрационной карточке проекта документа
    /// </summary>
    /// <param name="claim">
    /// Описание сообшения
    /// </param>
    /// <param name="outDirectory">
    /// Директория для хранения файлов сообщение (*.xml + файлы документов)
    /// </param>
    /// <returns>Полный путь на результирующую папку</returns>
    /// <remarks>
    /// Необходимо писать атрибуты сообщения так чтобы результат имел необходимое количество
    /// ReferenceDocs и (зависит от атрибутов claim) относящихся к ним файлов в форматах WinWord|ODF
    /// </remarks>
    public static string MakeProjectMessage( ProjectClaim claim, string outDirectory )
    {
      // The return ID is a new GUID in "N" format: 32 hex digits, no hyphens.
      string returnID = Guid.NewGuid().ToString( "N" );
      ORGANIZ_CL_Ref organiz = new ORGANIZ_CL_Ref( claim.Sender.DUE );
      // Unlike the document path, the project is taken through its Ref without a forced reload,
      // and there is no signer check.
      PRJ_RC_Entity prj = new PRJ_RC_Ref( claim.PrjRc.ISN_PRJ ).Entity;
      // Создаем папку
      string fileFolder = FolderNameHelper.GetFolderName( prj );

      DirectoryInfo di = Directory.CreateDirectory( Path.Combine( outDirectory, fileFolder ) );

      // This factory gets only the folder, not the claim.
      ProjectExportFileActionFabric fileActionFabric = new ProjectExportFileActionFabric( di.FullName );

      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();

      try
      {
        PrjInfoBuilder prjInfoBuilder = new PrjInfoBuilder( organiz );
        prjInfoBuilder.ExportBuilder.Export( prj );

        /* Создаем уникальный идентификатор для DocInfo и заполняем структуру Header */
        prjInfoBuilder.BuildHeader( returnID, prj, claim );
        // Here the expansion is created right after the header, before file export, whereas the
        // document path creates it last.
        prjInfoBuilder.CreateExpansion();

        /*Записываем в ретурн подсистемы*/
        prjInfoBuilder.Passport.Subscriptions = claim.Subscriptions;
        // The passport, with its subscriptions, is logged as XML at verbose level.
        AppTrace.Verbose( "SEVPassport: {0}", prjInfoBuilder.Passport.SerializeToXml() );
        prjInfoBuilder.RemoveExtraInfo( prj, claim );

        prjInfoBuilder.ExportBuilder.ExportFileContents( fileActionFabric.Create() );

        /*Создаем уникальные идентификаторы по всему сообщению*/
        prjInfoBuilder.CreateRequiredUID();
        prjInfoBuilder.RemoveAllLID();

        prjInfoBuilder.ExportBuilder.Save( di.FullName, SevSerializer.DocInfoSerializer );
        head.Commit();
      }
      catch
      {
        head.Rollback();
        throw;
      }
      return di.FullName;
    }

    /// <summary>
    /// Отметить в БД результат отправки проекта электронного документа
    /// </summary>
    /// <param name="claim">Claim отправленного сообщения</param>
    /// <param name="returnID">ID отправленного сообщения</param>
    /// <param name="errorMessage">Сообщение об ошибке, для отметки неуспешного результата</param>
    public static void MarkSendProjectResult( ProjectClaim claim, string returnID, string errorMessage )
    {
      // Seconds are cut off, as in MarkSendDocumentResult.
      DateTime now = DateTime.Now;
      now = new DateTime( now.Year, now.Month, now.Day, now.Hour, now.Minute, 0 ); //Обрезая секунды

      IHead head = WorkContext.Current.Head;
      head.BeginDbTran();

      try
      {
        // Takes its own named DB lock, separate from the one used for documents.
        WorkContext.Current.Head.GetDBLock( "MarkSevSendProjectResult" );
        PRJ_RC_Helper prjHelper = new PRJ_RC_Helper()
        {
          PrjRc = EntityHelper.LoadForEdit<PRJ_RC_Entity>( new PRJ_RC_Ref( claim.PrjRc.ISN_PRJ ) )
        };

        prjHelper.Changes = new Changes();

        // The filter keeps the project's visa/sign rows whose ISN appears in the claim. The query
        // is lazy, so Count, First and the loop below each run it again.
        IEnumerable<PRJ_VISA_SIGN_Entity> visaSigns = prjHelper.PrjRc.PRJ_VISA_SIGN_List.Where(
          pvs => claim.VisaSignList.Exists( vs => vs.ISN_PRJ_VISA_SIGN == pvs.ISN_PRJ_VISA_SIGN ) );
        // When nothing matches, the method logs, closes its transaction and returns; nothing is saved.
        if( visaSigns.Count() == 0 )
        {
          AppTrace.Err( "В РКПД нет визирующих/подписывающих которые указаны в Claim'e" );
          head.Commit();
          return;
        }

        // The project is put into Changes only after at least one match is confirmed.
        prjHelper.Changes.Put( prjHelper.PrjRc );

        // The report organization is that of the person on the first matched visa/sign row.
        ORGANIZ_CL_Ref organiz = visaSigns.First().PERSON_Ref.Entity.ORGANIZ_Ref;

        // The return ID is linked only on success; on failure, the visa/sign rows are left as they
        // were.
        if( string.IsNullOrEmpty( errorMessage ) )
        {
          foreach( PRJ_VISA_SIGN_Entity pvs in visaSigns )
          {
            AssociationHelper.AssignUID( "PRJ_VISA_SIGN.RETURN_ID", pvs.ISN_PRJ_VISA_SIGN, returnID, null );
          }
        }

        SEV_REPORT_Entity report = prjHelper.Append_SEV_REPORT( organiz );
        report.EVENT_DATE = now;

        if( string.IsNullOrEmpty( errorMessage ) )
        {
          string info = now.ToString( @"dd\/MM\/yyyy HH:mm" );
          // Here the "with subscription" text depends on reception, registration and the four
          // visa/sign flags.
          info += claim.Subscriptions.Reception.Include ||
           claim.Subscriptions.Registration.Include ||
           claim.Subscriptions.VisaDirection.Include ||
           claim.Subscriptions.SignDirection.Include ||
           claim.Subscriptions.VisaInformation.Include ||
           claim.Subscriptions.SignInformation.Include ? " С подпиской на уведомления и доклады" : " Без подписки на уведомления и доклады";
          report.INFO = info;
          report.ISN_REPORT_EVENT = (long)REPORT_EVENT_TYPE.Sended;
        }
        else
        {
          report.INFO = now.ToString( @"dd\/MM\/yyyy HH:mm " ) + errorMessage;
          report.ISN_REPORT_EVENT = (long)REPORT_EVENT_TYPE.Error;
        }

        report.RETURN_ID = returnID;

        prjHelper.Changes.Save();

        head.Commit();
      }
      catch
      {
        // Unlike MarkSendDocumentResult, a failure here is rethrown after rollback.
        head.Rollback();
        throw;
      }
    }

    #endregion
  }
}
