/*
 * Maps the contacts, link descriptions and attribute values of a received message onto the
 * database directories: organizations and their contacts, citizens, departments, official persons,
 * link types and linked registration cards. Most lookups try a local ID (LID) when
 * GetClassifUseLID is on, then a global UID through AssociationHelper, then names or other
 * requisites, and a unique name match is written back as a UID association. Missing organizations,
 * contacts and citizens are created and empty fields filled from the message, unless the
 * "eek_ews_rights" context parameter is set, in which case only lookups are done. Saves of edits
 * are gated by the rights of AccessibleToWho when a user is set. Conflicts go to CollisionHandler,
 * and text notes gather in _noteBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.Utils;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo.XSD;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.Sev.Service;
using System.Globalization;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Holds the state shared by the lookup methods: the owner branch and organization, the parent
    /// folder for new organizations, the contact options and the collision handler. The protected
    /// flags GetClassifUseUID, GetClassifUseLID and AllParticipantsAreCollectiveOrganization change
    /// how the lookups behave, and derived classes can set them.
    /// </summary>
    internal class BaseImportHelper
    {
        #region Intialization

        /// <summary>
        /// Folder entity under which GetOrganization and GetOrganization2 create new organizations;
        /// it comes from OrganizationFolder of the contact options, or from "0." when that is
        /// empty.
        /// </summary>
        private ORGANIZ_CL_Entity _parentOrganization;
        /// <summary>
        /// Not null after construction, because a null constructor argument falls back to the
        /// shared default options.
        /// </summary>
        private ReceiveContactOptions _receiveContactOptions;
        /// <summary>
        /// Global ID from the owner organization's association; it stays null when the organization
        /// has no association.
        /// </summary>
        protected string _ownerOrganizationUID;
        /// <summary>
        /// Taken from the owner branch's LINK_ORGANIZ_Ref; IsOwnerOrganization and IsOwnerContact
        /// compare DUE values against it.
        /// </summary>
        protected ORGANIZ_CL_Ref _ownerOrganizationRef;
        protected ORGANIZ_CL_Ref _senderOrganizationRef;
        /// <summary>
        /// Branch searched by the GetDepartment and GetOfficialPerson overloads that take no
        /// branch.
        /// </summary>
        protected DEPARTMENT_Entity _ownerBranch;
        private USER_CL_Entity _user;
        private bool _verifyRights;

        public USER_CL_Entity AccessibleToWho
        {
            get 
            {
                // While rights are not verified the getter returns null, so every "AccessibleToWho
                // == null" test in this class means no rights limit at all.
                if (!VerifyRights)
                {
                    return null;
                }
                return User;
            }
            set
            {
                // Setting a user turns verification on and setting null turns it off. With a
                // Context attached, VerifyRights is set first, so a value that disagrees with the
                // context throws before User is touched.
                VerifyRights = value != null;
                User = value;
            }
        }

        protected USER_CL_Entity User
        {
            get
            {
                // With a Context the user always comes from it, and the backing field is ignored.
                if (Context == null)
                    return _user;
                else
                    return Context.User();
            }
            set
            {
                // Assigning the context's own user is allowed; any other value throws, so a helper
                // bound to a context cannot act for a different user.
                if (Context != null && Context.User() != value)
                    throw AppTrace.Err("Нельзя сменить User для хелпера в контексте");

                _user = value;
            }
        }

        protected bool VerifyRights
        {
            get
            {
                // Follows the same rule as User: the context's flag wins over the backing field,
                // and a setter with a different value throws.
                if (Context == null)
                    return _verifyRights;
                else
                    return Context.VerifyRights;
            }
            set
            {
                if (Context != null && Context.VerifyRights != value)
                    throw AppTrace.Err("Нельзя сменить VerifyRights для хелпера в контексте");

                _verifyRights = value;
            }
        }

        /// <summary>
        /// When set, it supplies User and VerifyRights, and its "eek_ews_rights" parameter switches
        /// the organization, contact and citizen methods to lookup only.
        /// </summary>
        public RequestContextBase Context { get; set; }
        /// <summary>
        /// Used by RegisterLinks to find stored cards by a document UID; the constructor sets it to
        /// AssociationHelper.Default.
        /// </summary>
        public SevAssociationHelper DocUidAssocHelper { get; set; }

        /// <summary>
        /// Receives every collision found during lookups. It is a protected field, so derived
        /// classes may replace it.
        /// </summary>
        protected BaseImportCollisionHandler CollisionHandler = new SevCollisionHandler();
        protected string ObjectSendTimePrefix = "SevUpdateMessage|{0}.SEND_TIME:ISN#{1}";

        /// <summary>
        /// Filled by AppendNote, with one note per line.
        /// </summary>
        protected StringBuilder _noteBuilder = new StringBuilder();
        /// <summary>
        /// With UID on and LID off by default, lookups try the association UID first and then
        /// names, and a unique name match is recorded under the message UID.
        /// </summary>
        protected bool GetClassifUseUID = true;
        protected bool GetClassifUseLID = false;
        /// <summary>
        /// When true, IsOwnerOrganization also accepts any organization that is linked to a
        /// department.
        /// </summary>
        protected bool AllParticipantsAreCollectiveOrganization = false;

        /// <summary>
        /// ownerBranch must not be null, because its LINK_ORGANIZ_Ref is read at once.
        /// </summary>
        public BaseImportHelper(ReceiveContactOptions receiveContactOptions, DEPARTMENT_Entity ownerBranch)
        {
            // The options are never null after this line, which lets later code read
            // _receiveContactOptions.Address without checking the options themselves.
            _receiveContactOptions = receiveContactOptions ?? defaultReceiveContactOptions;

            string parentOrgFolder = _receiveContactOptions.OrganizationFolder;
            if (string.IsNullOrEmpty(parentOrgFolder))
                parentOrgFolder = "0.";

            // The parent folder entity is loaded here once and reused for every new organization.
            _parentOrganization = new ORGANIZ_CL_Ref(parentOrgFolder).Entity;
            _ownerBranch = ownerBranch;

            _ownerOrganizationRef = ownerBranch.LINK_ORGANIZ_Ref;
            // A missing association leaves _ownerOrganizationUID null and raises no error.
            SEV_ASSOCIATION_Entity assoc = AssociationHelper.Load(_ownerOrganizationRef);
            if (assoc != null)
                _ownerOrganizationUID = assoc.GLOBAL_ID;

            DocUidAssocHelper = AssociationHelper.Default;
        }

        #endregion

        //Транслирует говнобасу в связи

        #region RegisterLinks

        protected void RegisterLinks(List<Document> documentList, Organization orgInfo, ReceiveLinkOptions linkOptions, Func<LINK_CL_Ref, EntityBaseRef, REF_LINK_Entity> callBack)
        {
            // For each link of the main document, resolves the linked document of the list and a
            // link type, searches for a stored card, and calls callBack with the type ref and the
            // card ref or null to create the link entity. Single throws unless exactly one
            // document is marked MainDocument, and this runs before the LinkUse.None check.
            Document mainDocument = documentList.Single(delegate(Document doc) { return doc.MainDocument; });
            if (linkOptions.Use == LinkUse.None)
                return;

            // LinkTypeList is a '|' separated list of link type ISNs, so "3|7" gives 3 and 7, and
            // Convert.ToInt64 throws on a non-numeric item. The query is lazy: it is parsed on
            // each Contains call and only in List mode.
            IEnumerable<long> acceptLinkTypes = from s in linkOptions.LinkTypeList.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                                                select Convert.ToInt64(s);

            mainDocument.Link.ForEach(delegate(Link XSDLink)
            {
                // Matches the link's DocumentID against every document of the list, the main one
                // included.
                var links = from doc in documentList where doc.DocumentID == XSDLink.DocumentID select doc;
                // C21 is called with mustThrow set, so both handlers throw unless exactly one
                // document matches, before First below is reached.
                if (links.Count() != 1)
                    CollisionHandler.C21(null, true);
                Document linkObject = links.First();

                LINK_CL_Entity lClassif;
                // The link type is looked up by LID, then UID, then name, through GetClassif.
                lClassif = GetClassif<LINK_CL_Entity>(XSDLink.LinkType.LID, XSDLink.LinkType.UID, XSDLink.LinkType.Name);
                // In List mode a type that is unknown or not in LinkTypeList is dropped without a
                // collision; return leaves only this delegate, so ForEach goes on with the next
                // link.
                if (linkOptions.Use == LinkUse.List)
                {
                    if (lClassif == null || !acceptLinkTypes.Contains(lClassif.ISN_LCLASSIF))
                        return;
                }

                // In the other modes an unknown link type is reported to the handler and the link
                // skipped.
                if (lClassif == null)
                {
                    CollisionHandler.C26(XSDLink.LinkType.Name, false);
                    return;
                }

                // Определяем связываемый документ
                IEnumerable<DOC_RC_Ref> refDoc = DocUidAssocHelper.DocumentsRef(linkObject.UID);

                // No card or several cards for the UID both count as not found.
                DOC_RC_Ref oDocRC = refDoc.Count() == 1 ? refDoc.First() : null;

                // Если через ассоциации не нашли, то пробуем через LID
                if (oDocRC == null && !string.IsNullOrEmpty(linkObject.LID))
                {
                    Query<DOC_RC_Entity> q = new Query<DOC_RC_Entity>();
                    // The LID is taken as the card's ISN_DOC; long.Parse throws on a non-numeric
                    // LID.
                    q.SetCriterion(d => d.ISN_DOC, long.Parse(linkObject.LID));

                    oDocRC = EntityHelper.SearchRef<DOC_RC_Ref>(q.SA).FirstOrDefault();
                }

                if (oDocRC == null)
                {
                    // A linked document with no authors cannot be searched for: the collision is
                    // logged and the link skipped.
                    if (linkObject.Author.Count == 0)
                    {
                        CollisionHandler.C39(null, false);
                        return;
                    }

                    // Only the first author is used for the search; the checks below decide
                    // whether that author can be searched at all.
                    DocumentAuthor author = linkObject.Author.First();

                    // Despite its name, the flag is set only when the single author is an
                    // organization with registration info, the one case in which a card search is
                    // tried.
                    bool hasNoImportDocument = false;
                    // Если у документа несколько авторов, то пока не можем искать
                    if (linkObject.Author.Count > 1)
                    {
                        // For several authors, a private person or an author without registration
                        // info, a Cancel result from the handler skips the link. Any other result
                        // leaves oDocRC null, so the link is created as an import document.
                        if (CollisionHandler.C23(null, false) == CheckPressResult.Cancel)
                            return;
                    }
                    // Автором является гражданин
                    else if (author.PrivatePerson != null)
                    {
                        if (CollisionHandler.C24(null, false) == CheckPressResult.Cancel)
                            return;
                    }
                    // если нет регистрационного номера автора
                    else if (author.RegistrationInfo == null)
                    {
                        if (CollisionHandler.C25(null, false) == CheckPressResult.Cancel)
                            return;
                    }
                    // Пытаемся обработать автор - организация с реквизитами регистрации
                    else
                    {
                        hasNoImportDocument = true;
                    }

                    if (hasNoImportDocument)
                    {
                        Organization authorOrg = author.Contact.Organization;
                        // The author organization is looked up in the directory; when it is not
                        // found or has no DUE, refCorrespList stays empty and the collision below
                        // is raised.
                        ORGANIZ_CL_Entity authorOrgClassif = GetClassif<ORGANIZ_CL_Entity>(authorOrg.LID, authorOrg.UID, authorOrg.ShortName);

                        string authorOrganizDue = null;
                        if (authorOrgClassif != null)
                            authorOrganizDue = authorOrgClassif.DUE;

                        IEnumerable<DOC_RC_Entity> refCorrespList = Enumerable.Empty<DOC_RC_Entity>();
                        if (!string.IsNullOrEmpty(authorOrganizDue))
                        {
                            // When the author organization is linked to a department, outgoing
                            // cards with the author's number and date are searched. Otherwise
                            // cards whose correspondent row has kind 1, that organization's DUE,
                            // and the matching number and date are searched.
                            DEPARTMENT_Entity departmentChief = ClassifHelper.GetDepartmentLinkFromOrganization(authorOrganizDue);
                            if (departmentChief != null)
                            {
                                Query<DOC_RC_Entity> q = new Query<DOC_RC_Entity>(LoadMode.FieldsList);
                                q.SetCriterion(d => d.FREE_NUM, author.RegistrationInfo.Number);
                                // The date is passed as a dd/MM/yyyy string; under a culture whose
                                // date separator is '/', 5 March 2020 gives "05/03/2020".
                                q.SetCriterion(d => d.DOC_DATE, author.RegistrationInfo.Date.ToString("dd/MM/yyyy"));
                                q.SetCriterion(d => d.KIND_DOC, KIND_DOC.OUTGOING_DOCUMENT);
                                refCorrespList = EntityHelper.Search<DOC_RC_Entity>(q);
                                // Keeps only cards whose FREE_NUM equals the author's number
                                // ignoring case: for number "12-a", a card "12-A" stays and
                                // "12-ab" is dropped.
                                refCorrespList = refCorrespList.Where(d => String.Compare(d.FREE_NUM, author.RegistrationInfo.Number, true) == 0);
                            }
                            else
                            {
                                Query<DOC_RC_Entity> q = new Query<DOC_RC_Entity>(LoadMode.FieldsList);
                                q.SetCriterion(rc => rc.REF_CORRESP_List[0].CORRESP_KIND, 1);
                                q.SetCriterion(rc => rc.REF_CORRESP_List[0].DUE_ORGANIZ, authorOrganizDue);
                                q.TextCriterion(rc => rc.REF_CORRESP_List[0].CORRESP_NUM, author.RegistrationInfo.Number);
                                q.SetCriterion(rc => rc.REF_CORRESP_List[0].CORRESP_DATE, author.RegistrationInfo.Date.ToString("dd/MM/yyyy"));

                                refCorrespList = EntityHelper.Search<DOC_RC_Entity>(q);
                            }
                        }

                        // Exactly one card links the document. None or several report a collision,
                        // and unless the handler returns Cancel, the link is created as an import
                        // document.
                        if (refCorrespList.Count() == 1)
                        {
                            oDocRC = refCorrespList.First().Ref;
                        }
                        else
                        {
                            if (CollisionHandler.C25(null, false) == CheckPressResult.Cancel)
                                return;
                        }
                    }
                }

                // lClassif is not null here, but oDocRC may be. callBack must return an entity
                // when oDocRC is null, because its fields are set below.
                REF_LINK_Entity createdLink = callBack(lClassif.Ref, oDocRC);

                #region setindisplname

                if (oDocRC == null)
                {
                    createdLink.KIND_LINKED_DOC = KIND_DOC.IMPORT_DOCUMENT;
                    // For number 15 dated 2 April 2021 this gives "№ 15 от 02/04/2021", and with a
                    // sender short name N it becomes "№ 15 от 02/04/2021 (N)".
                    createdLink.LINKED_NUM = string.Format("№ {0} от {1:dd/MM/yyyy}", linkObject.RegistrationInfo.Number, linkObject.RegistrationInfo.Date);
                    if (orgInfo != null)
                        createdLink.LINKED_NUM += string.IsNullOrEmpty(orgInfo.ShortName) ? string.Empty : " (" + orgInfo.ShortName + ")";
                    // The authors of the unresolved document are written to the collision log.
                    CollisionHandler.Log(FormatAuthor(linkObject.Author, linkObject.Collective));
                }
                #endregion
            });
        }

        #endregion

        #region IsValidArValue

        /// <summary>
        /// Checks a value against an attribute description by AR_TYPE, which must be text, flag,
        /// date or decimal; any other type throws. A null value is valid for every type, and a
        /// limit that is null in the description is not checked.
        /// </summary>
        protected bool IsValidArValue(AR_DESCRIPT_Entity ard, object value)
        {
            if (value == null)
                return true;

            if (ard.AR_TYPE == "text")
            {
                // Text must be a string no longer than MAX_LEN. With USE_LIST_FLAG 1 it must also
                // equal one of the list values, ignoring case.
                string test = value as string;
                if (test == null)
                    return false;
                if (test.Length > ard.MAX_LEN && ard.MAX_LEN != null)
                    return false;

                if (ard.USE_LIST_FLAG == 1 && !ard.AR_VALUE_LIST_List.Exists(avl => string.Compare(avl.VALUE, test, true) == 0))
                    return false;

                return true;
            }

            if (ard.AR_TYPE == "flag")
            {
                // A flag only has to be a bool.
                if ((value as bool?) == null)
                    return false;
                return true;
            }

            if (ard.AR_TYPE == "date")
            {
                DateTime? test = value as DateTime?;
                if (test == null)
                    return false;

                // Only pure dates pass: 2020-05-01 00:00 is valid and 2020-05-01 12:30 is not.
                if (((DateTime)test).TimeOfDay != TimeSpan.Zero)
                    return false;
                return true;
            }

            if (ard.AR_TYPE == "decimal")
            {
                decimal? test = value as decimal?;
                if (test == null)
                    return false;

                //Данные формата 0,000000  признаются недопустимыми когда реквизит МАХ_LENS="5" и PRECISION="2", потому что нельзя чтоб значение Number было больше 99999.99
                string[] arr = Math.Abs(((decimal)test)).ToString(CultureInfo.InvariantCulture).Split('.');
                // The absolute value is printed with '.' as separator and split, so integer and
                // fraction digits are counted apart. Decimal keeps its scale, so 123.4500 prints
                // as "123.4500" and gives 3 integer digits and, after trailing zeros are trimmed,
                // precision 2. Leading zeros are trimmed, so 0.5 has 0 integer digits.
                int length = arr[0].TrimStart('0').Length;
                // With MAX_LEN 5 and AR_PRECISION 2, at most 3 integer digits are allowed: 999.99
                // passes and 1000 fails.
                if (length > ard.MAX_LEN - ard.AR_PRECISION && ard.MAX_LEN != null && ard.AR_PRECISION != null)
                    return false;

                if (arr.Length > 1)
                {
                    // Trailing zeros do not count, so 1.50 has precision 1 and passes AR_PRECISION
                    // 1.
                    int precision = arr[1].TrimEnd('0').Length;
                    if (precision > ard.AR_PRECISION && ard.AR_PRECISION != null)
                        return false;
                }

                decimal minVal = ard.MIN_VAL ?? decimal.MinValue;
                decimal maxVal = ard.MAX_VAL ?? decimal.MaxValue;

                // A MIN_VAL and MAX_VAL of both zero means no range check at all. A bound that is
                // not set does not limit the value, so MIN_VAL 5 with no MAX_VAL takes 5 and above.
                if ((minVal != 0 || maxVal != 0) &&
                    (((decimal)test) < minVal || ((decimal)test) > maxVal))
                    return false;

                // List values are parsed with ',' as the decimal separator and compared with the
                // value. A list value that does not parse throws instead of being skipped.
                if (ard.USE_LIST_FLAG == 1)
                {
                    NumberFormatInfo provider = new NumberFormatInfo() { NumberDecimalSeparator = "," };
                    if (!ard.AR_VALUE_LIST_List.Exists(avl => decimal.Parse(avl.VALUE, provider: provider) == test.Value))
                        return false;
                }

                return true;
            }

            throw AppTrace.Err("Неизвестный тип реквизита: Type = {0}.", ard.AR_TYPE);
        }

        #endregion

        #region Classified methods

        /// <summary>
        /// Lookup that rejects deleted entries and does not check IS_NODE.
        /// </summary>
        public T GetClassif<T>(string lid, string uid, string classifName) where T : ClassifEntity
        {
            return GetClassif<T>(lid, uid, classifName, false, null);
        }

        /// <summary>
        /// With GetClassifUseLID off or no lid, the UID and name lookup is used. Otherwise the LID
        /// is the primary key: the DUE string for tree directories and a numeric ISN for flat ones,
        /// where long.Parse throws on non-numeric input. A deleted entry (unless allowed) or one of
        /// the wrong IS_NODE kind gives null. No UID is recorded on this path.
        /// </summary>
        public T GetClassif<T>(string lid, string uid, string classifName, bool allowDeleted, int? validIsNode) where T : ClassifEntity
        {
            if (string.IsNullOrEmpty(lid) || !GetClassifUseLID)
                return GetClassif<T>(uid, classifName, allowDeleted, validIsNode);

            object pk;
            if (typeof(T).IsSubclassOf(typeof(ClassifTree)))
                pk = lid;
            else
                pk = long.Parse(lid);

            T classif = EntityHelper.Load<T>(EntityHelper.RefFromPK(typeof(T), pk));

            if (classif == null)
                return null;

            if (!allowDeleted && classif.DELETED == 1)
                return null;

            if (validIsNode.HasValue && (classif as ClassifTree).IS_NODE != validIsNode.Value)
                return null;

            return classif;
        }

        protected T GetClassif<T>(string uid, string classifName)
            where T : ClassifEntity
        {
            return GetClassif<T>(uid, classifName, false, null);
        }

        /// <summary>
        /// Tries the UID association first. A hit that is deleted (unless allowed) or of the wrong
        /// node kind returns null at once, without trying the name. Otherwise the name must match
        /// exactly one entry, and none or several give null. A unique name match is then recorded
        /// under the UID, provided no user is set or the user holds the edit right for that
        /// directory.
        /// </summary>
        protected T GetClassif<T>(string uid, string classifName, bool allowDeleted, int? validIsNode)
            where T : ClassifEntity
        {
            // Поиск по UID
            if (!string.IsNullOrEmpty(uid) && GetClassifUseUID)
            {
                T found = AssociationHelper.Entity<T>(uid);
                if (found != null)
                {
                    if (!allowDeleted && found.DELETED == 1)
                        return null;

                    if (validIsNode.HasValue && (found as ClassifTree).IS_NODE != validIsNode.Value)
                        return null;

                    return found;
                }
            }

            if (string.IsNullOrEmpty(classifName))
                return null;

            Query<T> q = new Query<T>();
            q.TextCriterion(ct => ct.CLASSIF_NAME, classifName);

            if (!allowDeleted)
                q.SetCriterion(ct => ct.DELETED, 0);

            // IS_NODE goes through the raw criteria dictionary as a string, so 1 becomes "1".
            if (validIsNode.HasValue)
                q.SA.Criteria["IS_NODE"] = validIsNode.Value.ToString();

            List<T> cList = EntityHelper.Search<T>(q);
            if (cList.Count == 0)
                return null;
            // Ambiguous names are not resolved: several matches give null, the same as none.
            if (cList.Count > 1)
                return null;

            T classif = cList.Single();

            // Сохраняем ассоциацию по UID
            if (GetClassifUseUID && (AccessibleToWho == null || AccessibleToWho.Rights.HasTechRight(GetTechRight(typeof(T)))))
            {
                // Tree entries are keyed by DUE and flat entries by ISN_LCLASSIF.
                object id = (classif is ClassifTree) ? (object)(classif as ClassifTree).DUE : classif.ISN_LCLASSIF;
                AssociationHelper.UpdateUID(EntitiesFactory.GetEntityName(typeof(T)), id, uid);
            }

            return classif;
        }

        /// <summary>
        /// Maps a directory entity type to the right needed to edit it. Types not listed throw;
        /// this is reached only when a user is set, during the UID save in GetClassif and
        /// GetClassifOrganization.
        /// </summary>
        private TechRight GetTechRight(Type type)
        {
            if (type == typeof(VISA_TYPE_CL_Entity))
                return TechRight.tr_CanEditVisaTypeList;
            if (type == typeof(STATUS_REPLY_CL_Entity))
                return TechRight.tr_CanEditReplyStatusList;
            if (type == typeof(SECURITY_CL_Entity))
                return TechRight.tr_CanSecurityClassification;
            if (type == typeof(RUBRIC_CL_Entity))
                return TechRight.tr_CanEditRubricator;
            if (type == typeof(RESOLUTION_CATEGORY_CL_Entity))
                return TechRight.tr_CanEditResolutionCategories;
            if (type == typeof(ORGANIZ_CL_Entity))
                return TechRight.tr_CanEditOrganizationList;
            if (type == typeof(REGION_CL_Entity))
                return TechRight.tr_CanEditRegionList;
            if (type == typeof(DELIVERY_CL_Entity))
                return TechRight.tr_CanEditDeliveryWays;
            if (type == typeof(DOCGROUP_CL_Entity))
                return TechRight.tr_CanEditDocGroup;
            if (type == typeof(LINK_CL_Entity))
                return TechRight.tr_CanEditLinkTypes;
            if (type == typeof(DEPARTMENT_Entity))
                return TechRight.tr_CanEditDepartments;

            throw AppTrace.Err("Не известный тип сущности для проверки права редактирования справочника: {0}.", type.FullName);
        }

        #endregion

        // Organization
        #region Organization methods

        internal ORGANIZ_CL_Ref GetOrganization2(Contact contact)
        {
            // Resolves the message organization through GetClassifOrganization2 and creates or
            // updates it. A new one is created under the parent folder only if the user, when set,
            // may add organizations; otherwise the result is null. An existing one is updated only
            // when it is not deleted, not linked to a department and the user may edit
            // organizations; otherwise its ref is returned unchanged.
            var XSDOrg = contact.Organization;
            ORGANIZ_CL_Entity org = GetClassifOrganization2(XSDOrg.LID, XSDOrg.UID, XSDOrg.INN, XSDOrg.ShortName);
            //Работа в авторизации заявителя.
            if (Context != null && Context.GetParam<bool>("eek_ews_rights"))
            {
                // In "eek_ews_rights" mode nothing is created or changed, and a missing
                // organization gives null.
                return org?.Ref;
            }
            Changes changes = new Changes();
            bool isValidOrganization;

            // новая орг-я
            if (org == null)
            {
                if (AccessibleToWho != null && !AccessibleToWho.Rights.HasAddOrganization)
                    return null;
                org = ClassifHelper.CreateEmptyOrganization(_parentOrganization, changes);
                // New entries are leaves (IS_NODE 1), the same kind that the organization lookups
                // filter for.
                org.IS_NODE = 1;
                org.CLASSIF_NAME = XSDOrg.ShortName;
                // The new entry's DUE is used as the key for the message UID.
                if (GetClassifUseUID)
                    AssociationHelper.UpdateUID(org.Ref.GetEntityName(), org.DUE, XSDOrg.UID);

                isValidOrganization = true;
            }
            else
            {
                // A match that is a folder (IS_NODE 0) is reported to the handler.
                if (org.IS_NODE == 0)
                    CollisionHandler.C50(XSDOrg.ShortName, true);

                isValidOrganization = org.DELETED == 0 && ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE) == null
                    && (AccessibleToWho == null || AccessibleToWho.Rights.HasEditOrganization);

                if (isValidOrganization)
                {
                    // Reloaded for edit and put into changes, so the field updates below are saved
                    // with it.
                    org = EntityHelper.Reload<ORGANIZ_CL_Entity>(org, LoadOptions.ForEdit);
                    changes.Put(org);
                }
            }

            if (isValidOrganization)
            {
                // These fields are filled only when empty, so stored values are kept.
                if (string.IsNullOrEmpty(org.FULLNAME))
                    org.FULLNAME = XSDOrg.FullName;
                if (string.IsNullOrEmpty(org.INN))
                    org.INN = XSDOrg.INN;
                if (string.IsNullOrEmpty(org.OKPO))
                    org.OKPO = XSDOrg.OKPO;

                ReceiveAddressOptions addressOptions = _receiveContactOptions.Address;
                Address address = contact.Address.FirstOrDefault();

                // Address data is written into the flat ADDRESS, CITY, ZIPCODE and DUE_REGION
                // fields, following the Address option.
                if (address != null && addressOptions != null && addressOptions.Use != ContactUse.DoNotUse)
                {
                    // In Always mode the message value overwrites the stored one. In IfEmpty
                    // mode it fills only empty fields.
                    if (NeedFillField(addressOptions.Use, org.ADDRESS))
                        org.ADDRESS = address.Text;

                    if (NeedFillField(addressOptions.Use, org.CITY))
                        org.CITY = address.Settlement;

                    if (NeedFillField(addressOptions.Use, org.ZIPCODE))
                        org.ZIPCODE = address.ZipCode;

                    // The region is looked up only when DUE_REGION needs filling and region use is
                    // on; deleted regions are accepted. An unknown region is reported and the
                    // field left as it is.
                    if (NeedFillField(addressOptions.Use, org.DUE_REGION) && address.Region != null)
                    {
                        if (addressOptions.Region.Use)
                        {
                            REGION_CL_Entity region = GetClassif<REGION_CL_Entity>(address.Region.LID, address.Region.UID, address.Region.Name, true, null);
                            if (region == null)
                                CollisionHandler.C43(address.Region.Name, false);
                            else
                                org.DUE_REGION = region.DUE;
                        }
                    }
                }

                // New entries are always saved. Changed ones are saved only when no user is set or
                // the user may edit organizations.
                if (org._State == EntityStateEnum.Added ||
                    org._State == EntityStateEnum.Changed && (AccessibleToWho == null || AccessibleToWho.Rights.HasEditOrganization))
                    changes.Save();
            }
            // The ref is returned even when nothing was updated, so a deleted organization found
            // by lookup is still returned.
            return org.Ref;
        }

        internal ORGANIZ_CL_Ref GetOrganization(Contact contact)
        {
            // Same flow as GetOrganization2, but the lookup is GetClassifOrganization, which
            // throws for a deleted name match. Deleted state and rights are not checked before the
            // reload: any organization not linked to a department is loaded for edit, and rights
            // only gate the save. Addresses are kept as rows of ADDRESS_List.
            Organization XSDOrg = contact.Organization;
            ORGANIZ_CL_Entity org = GetClassifOrganization(XSDOrg.LID, XSDOrg.UID, XSDOrg.INN, XSDOrg.ShortName);
            //Работа в авторизации заявителя.
            if (Context != null && Context.GetParam<bool>("eek_ews_rights"))
            {
                if (org != null)
                    return org.Ref;
                return null;
            }

            Changes changes = new Changes();
            // Set when the found organization is linked to a department; such an organization is
            // returned without changes.
            bool isExternalOrganization = false;

            // новая орг-я
            if (org == null)
            {
                if (AccessibleToWho != null && !AccessibleToWho.Rights.HasAddOrganization)
                    return null;
                org = ClassifHelper.CreateEmptyOrganization(_parentOrganization, changes);
                org.IS_NODE = 1;
                org.CLASSIF_NAME = XSDOrg.ShortName;
                if (GetClassifUseUID)
                    AssociationHelper.UpdateUID(org.Ref.GetEntityName(), org.DUE, XSDOrg.UID);
            }
            else
            {
                if (org.IS_NODE == 0)
                    CollisionHandler.C50(XSDOrg.ShortName, true);

                // Проверяем, не является ли найденная организация подразделением
                if (ClassifHelper.GetDepartmentLinkFromOrganization(org.DUE) == null)
                {
                    org = EntityHelper.Reload<ORGANIZ_CL_Entity>(org, LoadOptions.ForEdit);
                    changes.Put(org);
                }
                else
                {
                    isExternalOrganization = true;
                }
            }

            if (!isExternalOrganization)
            {
                if (string.IsNullOrEmpty(org.FULLNAME))
                    org.FULLNAME = XSDOrg.FullName;
                if (string.IsNullOrEmpty(org.INN))
                    org.INN = XSDOrg.INN;
                if (string.IsNullOrEmpty(org.OKPO))
                    org.OKPO = XSDOrg.OKPO;

                var addrOptions = _receiveContactOptions.Address;
                Address address = contact.Address.FirstOrDefault();

                if (address != null && addrOptions != null && addrOptions.Use != ContactUse.DoNotUse)
                {
                    // The region DUE is resolved first so that it can take part in the address
                    // match and be stored in a new row.
                    string regionDue = null;
                    if (address.Region != null && addrOptions.Region.Use)
                    {
                        REGION_CL_Entity region = GetClassif<REGION_CL_Entity>(address.Region.LID, address.Region.UID, address.Region.Name, true, null);
                        if (region == null)
                            CollisionHandler.C43(address.Region.Name, false);
                        else
                            regionDue = region.DUE;
                    }

                    // добавление нового адреса
                    if (!org.ADDRESS_List.Any()
                        || (addrOptions.Use == ContactUse.Always
                              && org.ADDRESS_List.FirstOrDefault(a =>
                                  (string.IsNullOrEmpty(address.Text) || a.ADDRES == address.Text)
                                  && (string.IsNullOrEmpty(address.Settlement) || a.SETTLEMENT == address.Settlement)
                                  && (string.IsNullOrEmpty(regionDue) || a.DUE_REGION == regionDue)
                                  && (string.IsNullOrEmpty(address.ZipCode) || a.ZIPCODE == address.ZipCode)) == null))
                    {
                        // A row is added when the organization has no address, or in Always mode
                        // when no stored row agrees on every field the message fills, since empty
                        // message fields match anything. For example, a message with only a zip
                        // code that some stored row already has adds nothing. In IfEmpty mode a
                        // row is added only to an empty list.
                        AppendNewAddressToList(org.ADDRESS_List, address.ZipCode, address.Settlement, address.Text, regionDue);
                    }
                }

                // A newly added address row counts as a change even when the organization's own
                // fields stayed the same.
                if (org._State == EntityStateEnum.Added ||
                    (org._State == EntityStateEnum.Changed || org.ADDRESS_List.Any(a => a._State == EntityStateEnum.Added))
                    && (AccessibleToWho == null || AccessibleToWho.Rights.HasEditOrganization))
                    changes.Save();
            }
            return org.Ref;
        }

        /// <summary>
        /// Always fills whatever is stored, and IfEmpty fills only null or empty values; any other
        /// mode, such as DoNotUse, never fills.
        /// </summary>
        private bool NeedFillField(ContactUse use, string currValue)
        {
            return use == ContactUse.Always || (use == ContactUse.IfEmpty && string.IsNullOrEmpty(currValue));
        }

        /// <summary>
        /// The new address gets ORDERNUM 1 and the existing ones are renumbered from 2 in list
        /// order, while the entity itself is added at the end of the list: stored orders 1 and 2
        /// become 2 and 3.
        /// </summary>
        private void AppendNewAddressToList(List<ADDRESS_Entity> addressList, string zipCode, string settlement, string addres, string regionDue)
        {
            int addrOrder = 1;
            ADDRESS_Entity newAddr = EntityUpdateHelper.CreateEmpty<ADDRESS_Entity>();
            newAddr.ZIPCODE = zipCode;
            newAddr.SETTLEMENT = settlement;
            newAddr.ADDRES = addres;
            newAddr.DUE_REGION = regionDue;

            newAddr.ORDERNUM = addrOrder++;
            foreach (ADDRESS_Entity addr in addressList)
                addr.ORDERNUM = addrOrder++;

            addressList.Add(newAddr);
        }

        /// <summary>
        /// With LID use on and a LID given, only that entry is tried, and it must be a leaf;
        /// deleted entries are accepted. Otherwise the order is the UID association, a unique INN
        /// match, then a unique name match, each limited to leaves and allowing deleted entries.
        /// </summary>
        protected ORGANIZ_CL_Entity GetClassifOrganization2(string lid, string uid, string inn, string shortName)
        {
            ORGANIZ_CL_Entity org = null;
            if (GetClassifUseLID && !string.IsNullOrEmpty(lid))
            {
                ORGANIZ_CL_Entity orgEntity = new ORGANIZ_CL_Ref(lid).Entity;
                org = orgEntity != null && orgEntity.IS_NODE == 1 ? orgEntity : null;
            }
            else
                org = GetClassif<ORGANIZ_CL_Entity>(uid, null, true, 1)
                                ?? GetClassifOrganizationByINN(inn)
                                    ?? GetClassif<ORGANIZ_CL_Entity>(null, shortName, true, 1);
            return org;
        }

        /// <summary>
        /// Like GetClassifOrganization2, but on the UID, INN and name path a deleted name match
        /// throws. The found organization is then recorded under the message UID when rights allow,
        /// even when it was found by that UID already. A LID that does not resolve to a leaf gives
        /// null.
        /// </summary>
        protected ORGANIZ_CL_Entity GetClassifOrganization(string lid, string uid, string inn, string shortName)
        {
            ORGANIZ_CL_Entity org = null;
            if (string.IsNullOrEmpty(lid) || !GetClassifUseLID)
            {
                org = GetClassif<ORGANIZ_CL_Entity>(uid, null, true, 1) ?? GetClassifOrganizationByINN(inn);

                if (org == null)
                {
                    org = GetClassif<ORGANIZ_CL_Entity>(null, shortName, true, 1);
                    if (org == null)
                        return null;

                    if (org.DELETED == 1)
                        throw AppTrace.Err("Организация \"" + org.CLASSIF_NAME + "\" логически удалена.");
                }
                if (GetClassifUseUID)
                    if (AccessibleToWho == null || AccessibleToWho.Rights.HasTechRight(GetTechRight(typeof(ORGANIZ_CL_Entity))))
                        AssociationHelper.UpdateUID(EntitiesFactory.GetEntityName(typeof(ORGANIZ_CL_Entity)), org.DUE, uid);
            }
            else
            {
                ORGANIZ_CL_Entity orgEntity = new ORGANIZ_CL_Ref(lid).Entity;
                if (orgEntity == null)
                {
                    return null;
                }
                if (orgEntity.IS_NODE != 1)
                {
                    return null;
                }
                org = orgEntity;
            }
            return org;
        }

        /// <summary>
        /// A blank INN gives null without a query. A match counts only when exactly one leaf
        /// organization has the INN, deleted ones included.
        /// </summary>
        protected ORGANIZ_CL_Entity GetClassifOrganizationByINN(string inn)
        {
            if (string.IsNullOrWhiteSpace(inn))
                return null;
            Query<ORGANIZ_CL_Entity> q = new Query<ORGANIZ_CL_Entity>();
            q.TextCriterion(o => o.INN, inn);
            q.SetCriterion(o => o.IS_NODE, 1);

            List<ORGANIZ_CL_Entity> found = EntityHelper.Search(q);
            if (found.Count != 1)
                return null;
            return found.Single();
        }

        #endregion

        // Contact
        #region Contact methods

        /// <summary>
        /// Метод поиска ссылки на должностное лицо исх. данных из ссылки на орг-ю.
        /// </summary>
        /// <param name="organizationRef">Ссылка на орг-ю.</param>
        /// <param name="XSDContact">Исх. данные о контакте.</param>
        internal CONTACT_Ref GetContact(ORGANIZ_CL_Ref organizationRef, Contact XSDContact)
        {
            // The contact's UID and LID come from the official person when there is one, otherwise
            // from the department. Surname and duty come only from the official person.
            OfficialPerson officialPerson = XSDContact.OfficialPerson;
            Department department = XSDContact.Department;

            string uidDop = null;
            string lidDop = null;
            if (officialPerson != null)
            {
                uidDop = officialPerson.UID;
                lidDop = officialPerson.LID;
            }
            else if (department != null)
            {
                uidDop = department.UID;
                lidDop = department.LID;
            }

            string surname = null;
            string duty = null;
            if (officialPerson != null)
            {
                surname = officialPerson.FIO;
                duty = officialPerson.Post;
            }
            string departmentName = null;
            if (department != null)
            {
                departmentName = department.Name;
            }

            Changes changes = new Changes();
            // The organization is loaded for edit, because a new contact may be appended to its
            // CONTACT_List and saved through changes.
            ORGANIZ_CL_Entity org = EntityHelper.LoadForEdit<ORGANIZ_CL_Entity>(organizationRef);
            changes.Put(org);

            CONTACT_Entity contact = null;
            // With a LID, only the contact with that ISN in this organization counts. A
            // non-numeric or unknown LID returns null, without a name search or a new contact.
            if (!string.IsNullOrEmpty(lidDop) && GetClassifUseLID)
            {
                int isnContact = 0;
                if (int.TryParse(lidDop, out isnContact))
                {
                    contact = org.CONTACT_List.Where(c => c.ISN_CONTACT == isnContact).FirstOrDefault();
                }
                if (contact == null)
                    return null;
                return contact.Ref;
            }
            else if (contact == null && GetClassifUseUID)
            {
                // Поиск по UID дополнения к классифицированному объекту
                IEnumerable<CONTACT_Ref> contactRef = AssociationHelper.Isns(uidDop, "CONTACT").Select(isnContact => new CONTACT_Ref(isnContact));
                // Several ISNs may be associated with the UID; the first contact of this
                // organization whose ref matches any of them is taken.
                if (contactRef.Any())
                    contact = org.CONTACT_List.FirstOrDefault(c => contactRef.Any(cRef => c.Ref.SameAs(cRef)));
            }

            // Если не нашли по UID, то ищем по Имени
            if (contact == null)
            {
                // Only contacts with ORDERNUM above 0 are matched by name. A surname longer than
                // 64 characters skips this search and falls through to the organization's
                // SpecContact.
                if (officialPerson != null && (surname ?? string.Empty).Length <= 64)
                {
                    IEnumerable<CONTACT_Entity> foundContacts = org.CONTACT_List.Where(c => c.ORDERNUM > 0);

                    foundContacts = foundContacts.Where(c => string.Compare(surname, c.SURNAME, true) == 0);
                    // Duty and department narrow the match only when the message has them.
                    if (!string.IsNullOrEmpty(duty))
                        foundContacts = foundContacts.Where(c => string.Compare(duty, c.DUTY, true) == 0);
                    if (!string.IsNullOrEmpty(departmentName))
                        foundContacts = foundContacts.Where(c => string.Compare(departmentName, c.DEPARTMENT, true) == 0);
                    // When several remain, surname, duty and department must all be equal, and a
                    // null only equals null. For example, with a message giving only a surname and
                    // two stored contacts of that surname, one of them with a duty, the one whose
                    // DUTY and DEPARTMENT are null is kept. If none remain, a contact is created.
                    if (foundContacts.Count() > 1)
                        foundContacts = foundContacts.Where(c => string.Compare(surname, c.SURNAME, true) == 0 && string.Compare(duty, c.DUTY, true) == 0
                            && string.Compare(departmentName, c.DEPARTMENT, true) == 0);

                    contact = foundContacts.FirstOrDefault();
                }
                else if (officialPerson == null && department != null && (departmentName ?? string.Empty).Length <= 255)
                {
                    // A department-only contact matches stored contacts without surname and duty.
                    // Several matches return null instead of creating another one, and a name
                    // longer than 255 characters goes to SpecContact.
                    IEnumerable<CONTACT_Entity> foundContacts = org.CONTACT_List.Where(c => c.ORDERNUM > 0 && string.IsNullOrEmpty(c.SURNAME) && string.IsNullOrEmpty(c.DUTY));

                    foundContacts = foundContacts.Where(c => string.Compare(departmentName, c.DEPARTMENT, true) == 0);
                    if (foundContacts.Count() > 1)
                        return null;

                    contact = foundContacts.FirstOrDefault();
                }
                else
                    contact = org.SpecContact;
            }

            //Работа в авторизации заявителя.
            if (Context != null && Context.GetParam<bool>("eek_ews_rights"))
            {
                // In "eek_ews_rights" mode nothing is created; a contact found by name, or the
                // SpecContact, is returned as it is.
                if (contact != null)
                    return contact.Ref;
                return null;
            }

            if (contact == null)
            {
                // нужного должностного лица нет...
                // ... создаем
                contact = ClassifHelper.AppendContact(org, changes);

                // перерегистр. создает только имеющие эл. почту абонентов
                contact.MAIL_FORMAT = 2;

                // наследуем от организации
                contact.DELETED = org.DELETED;
            }

            // Names are filled only on contacts with ORDERNUM above 0, and only where they are
            // empty.
            if (contact.ORDERNUM > 0)
            {
                if (string.IsNullOrEmpty(contact.SURNAME))
                    contact.SURNAME = surname;
                if (string.IsNullOrEmpty(contact.DUTY))
                    contact.DUTY = duty;
                if (string.IsNullOrEmpty(contact.DEPARTMENT))
                    contact.DEPARTMENT = departmentName;
            }

            // Only the first e-mail ("e") and the first phone ("t") Econtact are used, and only to
            // fill empty fields.
            Econtact email = XSDContact.Econtact.FirstOrDefault(c => c.Type == "e");
            if (string.IsNullOrEmpty(contact.E_MAIL) && email != null)
                contact.E_MAIL = email.Address;
            Econtact phone = XSDContact.Econtact.FirstOrDefault(c => c.Type == "t");
            if (string.IsNullOrEmpty(contact.PHONE) && phone != null)
                contact.PHONE = phone.Address;

            // New contacts are always saved, and changed ones only with the edit-organization
            // right. The UID association is written only when a save ran, keyed by ISN_CONTACT.
            if (contact._State == EntityStateEnum.Added ||
                contact._State == EntityStateEnum.Changed && (AccessibleToWho == null || AccessibleToWho.Rights.HasEditOrganization))
            {
                changes.Save();
                if (GetClassifUseUID)
                    AssociationHelper.UpdateUID(contact.Ref.GetEntityName(), contact.ISN_CONTACT, uidDop);
            }

            contact = EntityHelper.Reload<CONTACT_Entity>(contact, LoadOptions.Reload);
            return contact.Ref;
        }

        #endregion

        // Citizen
        #region Citizen methods

        internal CITIZEN_Ref GetCitizen(PrivatePerson privatePerson)
        {
            // Finds or creates a citizen for a private person. The search order is SNILS, then
            // INN, then passport series and number, then the name-based queries, and each step
            // runs only while nothing has been found. Duplicates and conflicting requisites are
            // reported to the handler. The stored record is then filled where empty, and message
            // values that differ from stored ones are collected into one report instead of being
            // written.
            var addressOptions = _receiveContactOptions.Address;

            // Поиск гражданина
            string email = null;
            string city = null;
            string zipCode = null;
            string addressText = null;
            string regionDue = null;

            Address address = privatePerson.Address.FirstOrDefault();
            if (address != null)
            {
                city = address.Settlement;
                zipCode = address.ZipCode;
                addressText = address.Text;

                // The region is resolved only when address use is on and region use is enabled;
                // deleted regions are accepted.
                if (address.Region != null && addressOptions.Use != ContactUse.DoNotUse && addressOptions.Region.Use)
                {
                    REGION_CL_Entity region = GetClassif<REGION_CL_Entity>(address.Region.LID, address.Region.UID, address.Region.Name, true, null);
                    if (region == null)
                        CollisionHandler.C43(address.Region.Name, false);
                    else
                        regionDue = region.DUE;
                }
            }
            Econtact emailContact = privatePerson.Econtact.FirstOrDefault(c => c.Type == "e");
            if (emailContact != null)
                email = emailContact.Address;

            List<CITIZEN_Entity> foundCitizen = new List<CITIZEN_Entity>();
            // Prefix for duplicate reports: with FIO F and city C it reads "По реквизиту(ам): {0}.
            // Гражд.: F, C.", and {0} is filled later with the requisite names.
            string messagePattern = "По реквизиту(ам): {0}. " + string.Format("Гражд.: {0}{1}.", privatePerson.FIO, string.IsNullOrEmpty(city) ? string.Empty : ", " + city);

            //поиск по реквизитам.
            if (!string.IsNullOrEmpty(privatePerson.SNILS))
            {
                var qSnils = new Query<CITIZEN_Entity>(LoadMode.FieldsList);
                qSnils.TextCriterion(c => c.SNILS, privatePerson.SNILS);
                foundCitizen = EntityHelper.Search<CITIZEN_Entity>(qSnils);
                // If the handler returns, the list still holds every match, so the later searches
                // are skipped and the count check below reports it once more.
                if (foundCitizen.Count > 1)
                {
                    CollisionHandler.C54(string.Format(messagePattern, "\"СНИЛС\""), true);
                }
            }
            if (foundCitizen.Count == 0 && !string.IsNullOrEmpty(privatePerson.INN))
            {
                var qInn = new Query<CITIZEN_Entity>(LoadMode.FieldsList);
                qInn.TextCriterion(c => c.INN, privatePerson.INN);
                foundCitizen = EntityHelper.Search<CITIZEN_Entity>(qInn);
                // A single INN match that has a SNILS while the message has one too is reported:
                // the SNILS search above found nothing, so the two SNILS values differ.
                if (foundCitizen.Count == 1 && !string.IsNullOrEmpty(foundCitizen.First().SNILS) && !string.IsNullOrEmpty(privatePerson.SNILS))
                {
                    CollisionHandler.C54(string.Format(messagePattern, "\"ИНН\", \"СНИЛС\""), true);
                }
                else if (foundCitizen.Count > 1)
                {
                    CollisionHandler.C54(string.Format(messagePattern, "\"ИНН\""), true);
                }
            }
            if (foundCitizen.Count == 0 && privatePerson.Passport != null && !String.IsNullOrEmpty(privatePerson.Passport.Series) && !String.IsNullOrEmpty(privatePerson.Passport.Number))
            {
                var qPasport = new Query<CITIZEN_Entity>(LoadMode.FieldsList);
                qPasport.TextCriterion(c => c.SERIES, privatePerson.Passport.Series);
                qPasport.TextCriterion(c => c.N_PASPORT, privatePerson.Passport.Number);
                foundCitizen = EntityHelper.Search<CITIZEN_Entity>(qPasport);
                // Reported for the same reason as the INN case: the passport match carries a SNILS
                // that differs from the message's.
                if (foundCitizen.Count == 1 && !string.IsNullOrEmpty(foundCitizen.First().SNILS) && !string.IsNullOrEmpty(privatePerson.SNILS))
                {
                    CollisionHandler.C54(string.Format(messagePattern, "\"Серия\", \"№ паспорта\", \"СНИЛС\""), true);
                }
                else if (foundCitizen.Count > 1)
                {
                    CollisionHandler.C54(string.Format(messagePattern, "\"Серия\", \"№ паспорта\""), true);
                }
            }
            // Поиск по ФИО + город + email
            if (foundCitizen.Count == 0)
            {
                // Runs the queries from GetCitizenQueries and stops at the first single match. A
                // query with several hits does not stop the loop, so the last query's result is
                // what remains.
                foreach (var query in GetCitizenQueries(privatePerson.FIO, city, zipCode, email, regionDue))
                {
                    long queryKey = query.Key;
                    Query<CITIZEN_Entity> qCitizen = query.Value;
                    AppTrace.Info($"Выполнение запроса #{queryKey}");
                    foundCitizen = EntityHelper.Search<CITIZEN_Entity>(qCitizen);
                    // A single match by query 3 (name, city and zip code, no e-mail) is dropped
                    // when the message has a SNILS, because the SNILS search already found no such
                    // citizen; a new citizen is then created.
                    if (foundCitizen.Count == 1 && queryKey == 3 && !String.IsNullOrEmpty(privatePerson.SNILS))
                    {
                        foundCitizen.Clear();
                    }
                    if (foundCitizen.Count == 1)
                        break;
                }
            }

            if (foundCitizen.Count > 1)
            {
                CollisionHandler.C54(string.Format(messagePattern, "\"ФИО\", \"Город\", \"Индекс\", \"Регион\", \"E-mail\""), true);
            }

            CITIZEN_Entity citizen = foundCitizen.FirstOrDefault();
            //Работа в авторизации заявителя.
            if (Context != null && Context.GetParam<bool>("eek_ews_rights"))
            {
                if (citizen != null)
                    return citizen.Ref;
                return null;
            }

            bool isNewCitizen = false;

            Changes changes = new Changes();
            if (citizen == null)
            {
                // Creation needs the add-citizen right when a user is set; without it the result
                // is null.
                if (AccessibleToWho != null && !AccessibleToWho.Rights.HasAddCitizen)
                    return null;

                // Проверка уникальности нового гражданина
                if (!CITIZEN_Helper.IsUnique(null, privatePerson.FIO, city, zipCode, addressText, email, privatePerson.INN, privatePerson.SNILS))
                {
                    CollisionHandler.C54(string.Format(messagePattern, "\"ФИО\", \"Город\", \"Индекс\", \"Адрес\", \"E-mail\", \"СНИЛС\", \"ИНН\""), true);
                }

                // Создаем нового физика
                citizen = EntityUpdateHelper.CreateEmpty<CITIZEN_Entity>();
                // The ISN is drawn from SEQ_CLASSIF and also used as WEIGHT.
                citizen.ISN_CITIZEN = changes.CreateISN("SEQ_CLASSIF");
                citizen.WEIGHT = citizen.ISN_CITIZEN;

                isNewCitizen = true;
            }
            else
            {
                // An existing citizen is reloaded for edit so that the updates below can be saved.
                citizen = EntityHelper.Reload<CITIZEN_Entity>(citizen, LoadOptions.ForEdit);
            }

            changes.Put(citizen);

            // Collects message requisites that differ from stored non-empty values; they are
            // reported, not written.
            List<string> values = new List<string>();
            if (string.IsNullOrEmpty(citizen.SNILS))
                citizen.SNILS = privatePerson.SNILS;
            if (string.IsNullOrEmpty(citizen.CITIZEN_SURNAME))
                citizen.CITIZEN_SURNAME = privatePerson.FIO;
            else if (HasOtherValue(citizen.CITIZEN_SURNAME, privatePerson.FIO))
                values.Add("ФИО - " + privatePerson.FIO);

            if (string.IsNullOrEmpty(citizen.INN))
                citizen.INN = privatePerson.INN;
            else if (HasOtherValue(citizen.INN, privatePerson.INN))
                values.Add("ИНН - " + privatePerson.INN);
            // SEX is stored as 1 for Sex.Man and 0 for Sex.Woman. An UnDefined or missing message
            // value never counts as a conflict.
            if (citizen.SEX == null)
            {
                if (privatePerson.Sex == Sex.Man)
                    citizen.SEX = 1;
                else if (privatePerson.Sex == Sex.Woman)
                    citizen.SEX = 0;
            }
            else if (privatePerson.Sex.GetValueOrDefault(Sex.UnDefined) != Sex.UnDefined && (citizen.SEX == 0 ? Sex.Woman : Sex.Man) != privatePerson.Sex)
                values.Add("Пол - " + (privatePerson.Sex == Sex.Woman ? "Женский" : "Мужской"));

            // Unlike GetOrganization, zip code, city and address text must match exactly here, so
            // a message without a zip code only matches stored rows whose ZIPCODE is null; region
            // is compared only when it is known.
            if (addressOptions.Use != ContactUse.DoNotUse && address != null)
            {
                // A message address is appended when the citizen has none, or in Always mode when
                // no stored address matches exactly. Otherwise only the discrepancies are reported.
                if (!citizen.ADDRESS_List.Any()
                    || (addressOptions.Use == ContactUse.Always
                        && citizen.ADDRESS_List.FirstOrDefault(a =>
                            a.ZIPCODE == zipCode && a.SETTLEMENT == city && (string.IsNullOrEmpty(regionDue) || a.DUE_REGION == regionDue)
                            && a.ADDRES == addressText) == null))
                {
                    AppendNewAddressToList(citizen.ADDRESS_List, zipCode, city, addressText, regionDue);
                }
                else
                {
                    // When no row is added, the citizen's flat ZIPCODE, CITIZEN_CITY, CITIZEN_ADDR
                    // and DUE_REGION are compared with the message and any differences reported.
                    if (HasOtherValue(citizen.ZIPCODE, zipCode))
                        values.Add("Индекс - " + zipCode);
                    if (HasOtherValue(citizen.CITIZEN_CITY, city))
                        values.Add("Город - " + city);
                    if (HasOtherValue(citizen.CITIZEN_ADDR, addressText))
                        values.Add("Адрес - " + addressText);
                    if (HasOtherValue(citizen.DUE_REGION, regionDue))
                        values.Add("Регион - " + address.Region.Name);
                }
            }
            if (string.IsNullOrEmpty(citizen.E_MAIL))
                citizen.E_MAIL = email;
            else if (HasOtherValue(citizen.E_MAIL, email))
                values.Add("E-mail - " + email);

            Econtact phone = privatePerson.Econtact.FirstOrDefault(c => c.Type == "t");
            if (phone != null)
            {
                if (string.IsNullOrEmpty(citizen.PHONE))
                    citizen.PHONE = phone.Address;
                else if (HasOtherValue(citizen.PHONE, phone.Address))
                    values.Add("Телефон - " + phone.Address);
            }

            if (privatePerson.Passport != null)
            {
                if (string.IsNullOrEmpty(citizen.SERIES))
                    citizen.SERIES = privatePerson.Passport.Series;
                else if (HasOtherValue(citizen.SERIES, privatePerson.Passport.Series))
                    values.Add("Серия паспорта - " + privatePerson.Passport.Series);

                if (string.IsNullOrEmpty(citizen.N_PASPORT))
                    citizen.N_PASPORT = privatePerson.Passport.Number;
                else if (HasOtherValue(citizen.N_PASPORT, privatePerson.Passport.Number))
                    values.Add("Номер паспорта - " + privatePerson.Passport.Number);

                if (string.IsNullOrEmpty(citizen.GIVEN))
                    citizen.GIVEN = privatePerson.Passport.GivenBy;
                else if (HasOtherValue(citizen.GIVEN, privatePerson.Passport.GivenBy))
                    values.Add("Паспорт выдан - " + privatePerson.Passport.GivenBy);
            }

            if (values.Count > 0)
            {
                // With surname S, city C and a differing INN 123, the report reads "S - C.
                // Реквизиты гражданина: ИНН - 123".
                string conflict = citizen.CITIZEN_SURNAME;
                if (!string.IsNullOrEmpty(citizen.CITIZEN_CITY))
                    conflict += " - " + citizen.CITIZEN_CITY;
                conflict += ". Реквизиты гражданина: " + string.Join("; ", values.ToArray());

                CollisionHandler.C55(conflict, false);
            }

            // New citizens are always saved. Edits of existing ones need the edit-citizen right
            // when a user is set.
            if (isNewCitizen || (AccessibleToWho == null || AccessibleToWho.Rights.HasEditCitizen))
                changes.Save();

            // The ref is returned even when the edits were not saved.
            return citizen.Ref;
        }

        /// <summary>
        /// Builds up to three searches keyed 1 to 3, each only when all of its fields are present:
        /// 1 uses name, city, zip code and e-mail, 2 uses name and e-mail, and 3 uses name, city
        /// and zip code; 1 and 3 add the region when it is known. Without an e-mail only query 3 is
        /// built, and without a name none is built, so GetCitizen goes on to create a citizen.
        /// </summary>
        private Dictionary<long, Query<CITIZEN_Entity>> GetCitizenQueries(string fio, string city, string zipCode, string email, string regionDue)
        {
            AppTrace.Info("Формирование списка запросов для поиска граждан");
            Dictionary<long, Query<CITIZEN_Entity>> queries = new Dictionary<long, Query<CITIZEN_Entity>>();
            if (!string.IsNullOrEmpty(fio) && !string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(zipCode) && !string.IsNullOrEmpty(email))
            {
                Query<CITIZEN_Entity> qCitizen = new Query<CITIZEN_Entity>();
                qCitizen.TextCriterion(c => c.CITIZEN_SURNAME, fio);
                // Address criteria are given as paths into the citizen's address rows rather than
                // as citizen fields.
                qCitizen.SA.AppendCriterion("CITIZEN.ADDRESS.SETTLEMENT", city);
                qCitizen.SA.AppendCriterion("CITIZEN.ADDRESS.ZIPCODE", zipCode);
                qCitizen.TextCriterion(c => c.E_MAIL, email);
                if (!String.IsNullOrEmpty(regionDue))
                    qCitizen.SA.AppendCriterion("CITIZEN.ADDRESS.DUE_REGION", regionDue);
                AppTrace.Info("Добавлен запрос #1");
                queries.Add(1, qCitizen);
            }
            if (!string.IsNullOrEmpty(fio) && !string.IsNullOrEmpty(email))//поиск по ФИО + email.
            {
                Query<CITIZEN_Entity> qCitizen = new Query<CITIZEN_Entity>();
                qCitizen.TextCriterion(c => c.CITIZEN_SURNAME, fio);
                qCitizen.TextCriterion(c => c.E_MAIL, email);
                AppTrace.Info("Добавлен запрос #2");
                queries.Add(2, qCitizen);
            }
            if (!string.IsNullOrEmpty(fio) && !string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(zipCode)) //ФИО + город + индекс.
            {
                Query<CITIZEN_Entity> qCitizen = new Query<CITIZEN_Entity>();
                qCitizen.TextCriterion(c => c.CITIZEN_SURNAME, fio);
                qCitizen.SA.AppendCriterion("CITIZEN.ADDRESS.SETTLEMENT", city);
                qCitizen.SA.AppendCriterion("CITIZEN.ADDRESS.ZIPCODE", zipCode);
                if (!String.IsNullOrEmpty(regionDue))
                    qCitizen.SA.AppendCriterion("CITIZEN.ADDRESS.DUE_REGION", regionDue);
                AppTrace.Info("Добавлен запрос #3");
                queries.Add(3, qCitizen);
            }
            AppTrace.Info("Окончание формирования списка запросов для поиска граждан");
            return queries;
        }

        /// <summary>
        /// True only when the message has a value and it differs, case included; an empty message
        /// value never conflicts.
        /// </summary>
        private bool HasOtherValue(string dbValue, string msgValue)
        {
            return !string.IsNullOrEmpty(msgValue) && dbValue != msgValue;
        }

        #endregion

        #region Department methods

        /// <summary>
        /// Finds a department entry (IS_NODE 0, not deleted) of the given branch: by LID when that
        /// is used, else by UID association, else by a unique name match within the branch. A LID
        /// that does not resolve, or resolves outside the branch, returns null with no fallback.
        /// </summary>
        internal DEPARTMENT_Entity GetDepartment(Contact contact, DEPARTMENT_Entity branch)
        {
            if (contact.Department == null)
                return null;

            if (!string.IsNullOrEmpty(contact.Department.LID) && GetClassifUseLID)
            {
                DEPARTMENT_Entity dept = EntityHelper.Load<DEPARTMENT_Entity>(new DEPARTMENT_Ref(contact.Department.LID));

                if (dept == null)
                    return null;

                if (!IsDepartmentInBranch(branch, dept))
                    return null;

                if (dept.IS_NODE != 0 || dept.DELETED == 1)
                    return null;

                return dept;
            }

            if (GetClassifUseUID)
            {
                DEPARTMENT_Entity foundDept = AssociationHelper.Entity<DEPARTMENT_Entity>(contact.Department.UID);
                // A UID hit outside the branch falls through to the name search. A hit inside the
                // branch that is deleted or of the wrong kind gives null.
                if (foundDept != null && IsDepartmentInBranch(branch, foundDept))
                {
                    if (foundDept.IS_NODE != 0 || foundDept.DELETED == 1)
                        return null;

                    return foundDept;
                }
            }

            Query<DEPARTMENT_Entity> q = new Query<DEPARTMENT_Entity>();
            q.TextCriterion(d => d.CLASSIF_NAME, contact.Department.Name);
            q.SetCriterion(d => d.DELETED, 0);
            q.SetCriterion(d => d.IS_NODE, 0);

            List<DEPARTMENT_Entity> foundDepts =
                EntityHelper.Search<DEPARTMENT_Entity>(q)
                .Where(d => IsDepartmentInBranch(branch, d))
                .ToList();

            // Names that are ambiguous within the branch give null, the same as no match.
            if (foundDepts.Count == 0 || foundDepts.Count > 1)
                return null;

            return foundDepts.Single();
        }

        // Обертка для старых тестов без прав
        internal DEPARTMENT_Entity GetDepartment(Contact contact)
        {
            // Uses the branch given to the constructor.
            return GetDepartment(contact, _ownerBranch);
        }

        internal DEPARTMENT_Entity GetOfficialPerson(Contact contact, DEPARTMENT_Entity branch)
        {
            // Deleted official persons are rejected.
            return GetOfficialPerson(contact, branch, false);
        }

        // Обертка для старых тестов без прав
        internal DEPARTMENT_Entity GetOfficialPerson(Contact contact)
        {
            return GetOfficialPerson(contact, _ownerBranch);
        }

        /// <summary>
        /// Finds an official person, which is a department entry with IS_NODE 1 in the branch,
        /// using the same LID and UID order as GetDepartment. The surname search is then narrowed
        /// by post, ignoring case, and then by the contact's department. Any step that leaves none,
        /// or more than one at the end, gives null.
        /// </summary>
        internal DEPARTMENT_Entity GetOfficialPerson(Contact contact, DEPARTMENT_Entity branch, bool includeDeleted)
        {
            if (contact.OfficialPerson == null)
                return null;

            if (!string.IsNullOrEmpty(contact.OfficialPerson.LID) && GetClassifUseLID)
            {
                DEPARTMENT_Entity dept = EntityHelper.Load<DEPARTMENT_Entity>(new DEPARTMENT_Ref(contact.OfficialPerson.LID));

                if (dept == null || !IsDepartmentInBranch(branch, dept))
                    return null;

                if (dept.IS_NODE != 1 || !includeDeleted && dept.DELETED == 1)
                    return null;

                return dept;
            }

            if (GetClassifUseUID)
            {
                DEPARTMENT_Entity foundDept = AssociationHelper.Entity<DEPARTMENT_Entity>(contact.OfficialPerson.UID);
                if (foundDept != null && IsDepartmentInBranch(branch, foundDept))
                {
                    if (foundDept.IS_NODE != 1 || !includeDeleted && foundDept.DELETED == 1)
                        return null;
                    return foundDept;
                }
            }

            Query<DEPARTMENT_Entity> q = new Query<DEPARTMENT_Entity>();
            q.TextCriterion(d => d.SURNAME, contact.OfficialPerson.FIO);
            q.SetCriterion(d => d.IS_NODE, "1");
            if (!includeDeleted)
                q.SetCriterion(d => d.DELETED, "0");

            // foundDepts stays a lazy sequence, so each Count() below applies the branch filter to
            // the search results again.
            IEnumerable<DEPARTMENT_Entity> foundDepts =
                EntityHelper.Search<DEPARTMENT_Entity>(q).Where(d => IsDepartmentInBranch(branch, d));

            if (foundDepts.Count() == 0)
                return null;

            if (foundDepts.Count() > 1 && !string.IsNullOrEmpty(contact.OfficialPerson.Post))
            {
                foundDepts = foundDepts.Where(d => string.Compare(d.DUTY, contact.OfficialPerson.Post, true) == 0);
                if (foundDepts.Count() == 0)
                {
                    return null;
                }
            }

            if (foundDepts.Count() > 1)
            {
                DEPARTMENT_Entity department = GetDepartment(contact, branch);

                if (department != null)
                {
                    // A department DUE "0.2.5." keeps persons with DUE "0.2.5.14." and drops
                    // "0.2.6.3.".
                    foundDepts = foundDepts.Where(d => d.DUE.StartsWith(department.DUE));
                    if (foundDepts.Count() == 0)
                    {
                        return null;
                    }
                }
            }

            if (foundDepts.Count() > 1)
            {
                // Больше одного нет смысла перебирать.
                return null;
            }

            return foundDepts.Single();
        }

        #endregion

        #region Other

        /// <summary>
        /// Returns null for mode None or no writers, and an empty string when no writer has a name.
        /// Each writer with a name is written as " name (phones)" and joined with ';', then the
        /// label is prepended: label "L:", writer A with phone 1, and writer B give "L: A (1); B".
        /// </summary>
        protected string FormatProjectWriters(string label, IEnumerable<Writer> writerList, ProjectExecutorUse use)
        {
            if (use == ProjectExecutorUse.None || !writerList.Any())
                return null;

            StringBuilder sb = new StringBuilder(1000);
            if (use == ProjectExecutorUse.First)
            {
                // In First mode the first writer whose AddInfo contains "автор", ignoring case, is
                // taken, or else the first writer.
                IEnumerable<Writer> author = writerList.Where(w => (w.AddInfo ?? string.Empty).ToLower().Contains("автор"));
                writerList = (author.Any() ? author : writerList).Take(1);
            }

            foreach (Writer writer in writerList)
            {
                OfficialPerson op = writer.Contact.OfficialPerson;
                Department dep = writer.Contact.Department;
                string opName = op != null ? op.FIO : (dep != null ? dep.Name : null);
                if (!string.IsNullOrEmpty(opName))
                {
                    string opStr = " " + opName;
                    // Phones are Econtacts of type "t" or "a", joined with ';'.
                    string[] opPhones = writer.Contact.Econtact.Where(ec => ec.Type == "t"
                        || ec.Type == "a").Select(ec => ec.Address).ToArray();
                    if (opPhones.Length != 0)
                        opStr += " (" + string.Join(";", opPhones) + ")";

                    sb.Append(opStr + ";");
                }
            }
            if (sb.Length > 0)
            {
                // Drops the trailing ';' of the last writer before the label is inserted in front.
                sb.Remove(sb.Length - 1, 1);
                sb.Insert(0, label);
            }
            return sb.ToString();
        }
        #endregion

        #region internal

        protected bool IsOwnerOrganization(string due)
        {
            // Exact DUE match with the owner organization.
            if (_ownerOrganizationRef.DUE == due)
                return true;

            if (AllParticipantsAreCollectiveOrganization)
            {
                // Если это все таки сотрудник организации-владельца - то считаем,
                // что корр-т участвует
                DEPARTMENT_Entity departmentFromOrganiz = ClassifHelper.GetDepartmentLinkFromOrganization(due);
                if (departmentFromOrganiz != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A department belongs to a branch when the department that
        /// GetDepartmentLinkFromDepartment returns for it has the branch's DUE. Null inputs or a
        /// missing link give false.
        /// </summary>
        protected static bool IsDepartmentInBranch(DEPARTMENT_Entity branch, DEPARTMENT_Entity department)
        {
            if (branch == null || department == null)
                return false;

            DEPARTMENT_Entity departmentChief = ClassifHelper.GetDepartmentLinkFromDepartment(department.DUE);
            if (departmentChief == null)
                return false;

            return branch.DUE == departmentChief.DUE;
        }

        /// <summary>
        /// Проверка, не является ли указанная контактная ссылка ОИВ
        /// </summary>
        protected bool IsOwnerContact(Contact contact)
        {
            if (contact == null)
                return false;

            // Resolves the organization through GetClassif, which may record a UID association; an
            // unknown organization gives false.
            ORGANIZ_CL_Entity contactOrg = GetClassif<ORGANIZ_CL_Entity>(contact.Organization.LID, contact.Organization.UID, contact.Organization.ShortName);

            return contactOrg != null && _ownerOrganizationRef.DUE == contactOrg.DUE;
        }

        protected void AppendNote(string targetFormat, params object[] args)
        {
            // Without arguments the text is used as it is, so braces in it are not taken as format
            // items. Empty results are dropped.
            string text = args.Length == 0 ? targetFormat : string.Format(targetFormat, args);
            if (string.IsNullOrEmpty(text))
                return;

            // Notes are separated by Environment.NewLine, so "a" and then "b" give "a", a newline,
            // "b".
            if (_noteBuilder.Length > 0)
                _noteBuilder.Append(Environment.NewLine);
            _noteBuilder.Append(text);
        }

        protected string NormalizeText(string text)
        {
            // The text is trimmed before normalizing, and null or empty is returned unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder result = new StringBuilder(text.Trim());
            NormalizeText(result);
            return result.ToString();
        }

        protected void NormalizeText(StringBuilder text)
        {
            // Turns every line-break style into CRLF and tabs into spaces, so "a\nb\r\nc\td"
            // becomes "a\r\nb\r\nc d". CRLF and LF are first folded to a lone CR so that the last
            // step does not double any break.
            text.Replace("\r\n", "\r");
            text.Replace('\n', '\r');
            text.Replace("\r", "\r\n");
            text.Replace('\t', ' ');
        }

        protected string ValidateLength(string text, int length, string fieldName)
        {
            string result = text;
            // Over-long text is reported and cut to length characters ending in "...": with length
            // 10, a 12-character text keeps its first 7 characters plus "...". length must be at
            // least 3, because Substring gets length - 3.
            if (!string.IsNullOrEmpty(text) && text.Length > length)
            {
                CollisionHandler.C53(string.Format("Текст реквизита \"{0}\":{1}", fieldName, text), false);
                result = text.Substring(0, length - 3) + "...";
            }

            return result;
        }

        protected string FormatContact(Contact contact)
        {
            // Organization O, department D, post P and FIO F give "O - D - P - F". An empty post
            // or FIO is skipped, but a department is appended even when its name is empty.
            string name = contact.Organization.ShortName;
            
            if (contact.Department != null)
                name += " - " + contact.Department.Name;

            if (contact.OfficialPerson != null)
            {
                if (!string.IsNullOrEmpty(contact.OfficialPerson.Post))
                    name += " - " + contact.OfficialPerson.Post;

                if (!string.IsNullOrEmpty(contact.OfficialPerson.FIO))
                    name += " - " + contact.OfficialPerson.FIO;
            }

            return name;
        }

        protected string FormatAuthor(string format, DocumentAuthor author)
        {
            string result;
            // Authors with a contact give the short name plus registration, such as "O за № 7 от
            // 01/02/2020"; authors without a contact are read as private persons, with the first
            // address settlement appended. The result is put into the {0} of format.
            if (author.Contact != null)
            {
                result = author.Contact.Organization.ShortName;
                if (author.RegistrationInfo != null)
                    result += string.Format(" за № {0} от {1:dd/MM/yyyy}", author.RegistrationInfo.Number, author.RegistrationInfo.Date);
            }
            else
            {
                result = author.PrivatePerson.FIO;
                if (author.PrivatePerson.Address.Count > 0 && !string.IsNullOrEmpty(author.PrivatePerson.Address[0].Settlement))
                    result += " - " + author.PrivatePerson.Address[0].Settlement;
            }

            return string.Format(format, result);
        }

        protected string FormatAuthor(List<DocumentAuthor> author, bool? collective)
        {
            string name = string.Empty;
            // A null or empty list gives the anonymous-letter text. When the first author is a
            // private person, the text starts with the citizen-letter phrase, marked collective
            // when collective is true, and then every author is joined with ", ".
            if (author == null || author.Count == 0)
            {
                name = "Анонимное письмо гражданина.";
            }
            else
            {
                if (author.First().PrivatePerson != null)
                    name = "Письмо гражданина" + (collective == true ? " (коллективное)" : null) + ". ";

                string subject = string.Empty;
                foreach (DocumentAuthor a in author)
                {
                    if (subject != string.Empty)
                        subject += ", ";
                    subject += FormatAuthor("{0}", a);
                }
                name += "Автор(ы) документа: " + subject;
            }

            return name;
        }

        protected int? GetSignType(string typeName)
        {
            // Maps the two approval names to 1 and 2; any other name, including one in a different
            // case, gives null.
            if (string.IsNullOrEmpty(typeName))
                return null;
            switch (typeName)
            {
                case "Утверждаю":
                    return 1;
                case "Не утверждаю":
                    return 2;
            }
            return null;
        }

        protected string FormatDoubleVS(string classifName, int kind)
        {
            // classifName N with ApprovalKind.Sign gives "Подписывающий: N"; an unknown kind
            // leaves the prefix empty, giving ": N".
            return string.Format("{0}: {1}", DescribeKind(kind), classifName);
        }

        private string DescribeKind(int kind)
        {
            string output = String.Empty;
            switch (kind)
            {
                case (int)ApprovalKind.Sign:
                    output = "Подписывающий";
                    break;
                case (int)ApprovalKind.Visa:
                    output = "Визирующий";
                    break;
            }
            return output;
        }

        protected DEPARTMENT_Entity GetDepartmentChiefFromOrganiz(string orgDue)
        {
            // Searches persons (IS_NODE 1) with POST_H 1 whose DUE criterion is the linked
            // department's DUE followed by '%', and takes the first. Null when the organization
            // has no linked department or no person matches.
            DEPARTMENT_Entity chief = ClassifHelper.GetDepartmentLinkFromOrganization(orgDue);
            if (chief != null)
            {
                Query<DEPARTMENT_Entity> qDep = new Query<DEPARTMENT_Entity>();
                qDep.SetCriterion(d => d.DUE, chief.DUE + "%");
                qDep.SetCriterion(d => d.IS_NODE, 1);
                qDep.SetCriterion(d => d.POST_H, 1);
                return EntityHelper.Search(qDep).FirstOrDefault();
            }
            return null;
        }
        #endregion

        /// <summary>
        /// One shared instance, used by every helper built with null options.
        /// </summary>
        private static ReceiveContactOptions defaultReceiveContactOptions = new ReceiveContactOptions();
    }
}
