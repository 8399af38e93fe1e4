// Stand-in for the host program's platform API: organisations, contacts, departments, users.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Briraria.Delo96.Api.Entities
{
    public class ORGANIZ_CL_Entity : ClassifTree
    {
        public string FULLNAME { get => Get<string>(); set => Set(value); }
        public string INN { get => Get<string>(); set => Set(value); }
        public string OKPO { get => Get<string>(); set => Set(value); }
        public string ADDRESS { get => Get<string>(); set => Set(value); }
        public string CITY { get => Get<string>(); set => Set(value); }
        public string ZIPCODE { get => Get<string>(); set => Set(value); }
        public string DUE_REGION { get => Get<string>(); set => Set(value); }
        /// <summary>Days from a document's date to its plan date for this correspondent.</summary>
        public int? PLAN_TERM { get => Get<int?>(); set => Set(value); }
        [Child("DUE_ORGANIZ", "DUE")] public List<CONTACT_Entity> CONTACT_List { get; set; } = new List<CONTACT_Entity>();
        [Child("DUE_ORGANIZ", "DUE")] public List<ADDRESS_Entity> ADDRESS_List { get; set; } = new List<ADDRESS_Entity>();
        /// <summary>The user-list items that name this organisation (by ISN_NODE): what the
        /// criterion "LISTITEM.ISN_LIST" reaches.</summary>
        [Child("REF_ISN", "ISN_NODE")] public List<LISTITEM_Entity> LISTITEM_List { get; set; } = new List<LISTITEM_Entity>();
        /// <summary>The organisation's own contact (ORDERNUM 0).</summary>
        public CONTACT_Entity SpecContact => CONTACT_List.FirstOrDefault(c => c.ORDERNUM == 0);
        public new ORGANIZ_CL_Ref Ref => (ORGANIZ_CL_Ref)base.Ref;
    }

    public class ORGANIZ_CL_Ref : EntityRef<ORGANIZ_CL_Entity>
    {
        public ORGANIZ_CL_Ref(string due) : base(due) { }
        public string DUE => (string)this["DUE"];
    }

    public class CONTACT_Entity : EntityBase
    {
        [Key] public long ISN_CONTACT { get => Get<long>(); set => Set(value); }
        public long ISN_ORGANIZ { get => Get<long>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public string SURNAME { get => Get<string>(); set => Set(value); }
        public string DUTY { get => Get<string>(); set => Set(value); }
        public string DEPARTMENT { get => Get<string>(); set => Set(value); }
        public int ORDERNUM { get => Get<int>(); set => Set(value); }
        public int DELETED { get => Get<int>(); set => Set(value); }
        public int? MAIL_FORMAT { get => Get<int?>(); set => Set(value); }
        public string E_MAIL { get => Get<string>(); set => Set(value); }
        public string PHONE { get => Get<string>(); set => Set(value); }
        public string ID_CERTIFICATE { get => Get<string>(); set => Set(value); }
        public string NOTE { get => Get<string>(); set => Set(value); }
        public string SEV_INDEX { get => Get<string>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_CL_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public new CONTACT_Ref Ref => (CONTACT_Ref)base.Ref;
    }

    public class CONTACT_Ref : EntityRef<CONTACT_Entity>
    {
        public CONTACT_Ref(long isn) : base(isn) { }
        public long ISN_CONTACT => (long)this["ISN_CONTACT"];
    }

    /// <summary>IS_NODE 0 is a department, 1 a person; DUEs under "0." are the own structure.</summary>
    public class DEPARTMENT_Entity : ClassifTree
    {
        public long? ISN_HIGH_NODE { get => Get<long?>(); set => Set(value); }
        public string SURNAME { get => Get<string>(); set => Set(value); }
        public string DUTY { get => Get<string>(); set => Set(value); }
        public string DEPARTMENT_INDEX { get => Get<string>(); set => Set(value); }
        public string E_MAIL { get => Get<string>(); set => Set(value); }
        public int POST_H { get => Get<int>(); set => Set(value); }
        public int CARD_FLAG { get => Get<int>(); set => Set(value); }
        public int WEIGHT { get => Get<int>(); set => Set(value); }
        public long? ISN_CONTACT { get => Get<long?>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public string DUE_LINK_ORGANIZ { get => Get<string>(); set => Set(value); }
        public CONTACT_Ref CONTACT_Ref => ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value);
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public ORGANIZ_CL_Ref LINK_ORGANIZ_Ref => DUE_LINK_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_LINK_ORGANIZ);
        public new DEPARTMENT_Ref Ref => (DEPARTMENT_Ref)base.Ref;
    }

    public class DEPARTMENT_Ref : EntityRef<DEPARTMENT_Entity>
    {
        public DEPARTMENT_Ref(string due) : base(due) { }
        public string DUE => (string)this["DUE"];
    }

    /// <summary>A user. What the user may do is read from the user's row in the data file:
    /// <list type="bullet">
    /// <item>DUE_DEP: the user's own person in DEPARTMENT (an executor, author or controller of
    /// confidential resolutions, an executor or visa person of projects).</item>
    /// <item>SECURLEVELS: the ISN_LCLASSIF of the confidential SECURITY_CL grades (CONFIDENTIONAL 1)
    /// the user is cleared for, comma-separated. Rows of other grades, or of none, are open to all.</item>
    /// <item>TECH_RIGHTS: the names of the <see cref="TechRight"/>s the user holds, comma-separated.</item>
    /// <item>ADD_ORGANIZ, EDIT_ORGANIZ, ADD_CITIZEN, EDIT_CITIZEN, EXEC_RESOLUTION: 1 = the right is held.</item>
    /// <item>SEV_ALLOW_DELIVERY, FILE_DONT_DEL, FILE_LOCK: the user's parameters, 1 = on.</item>
    /// <item>DUE_CARD, ISN_CABINET: the card index and cabinet the user works in.</item>
    /// <item>REG_DOCGROUPS: the DUEs of the document groups (with the groups under them) whose
    /// cards the user may register, comma-separated.</item>
    /// </list></summary>
    public class USER_CL_Entity : ClassifEntity
    {
        public string DUE_DEP { get => Get<string>(); set => Set(value); }
        public string SECURLEVELS { get => Get<string>(); set => Set(value); }
        public string TECH_RIGHTS { get => Get<string>(); set => Set(value); }
        public int ADD_ORGANIZ { get => Get<int>(); set => Set(value); }
        public int EDIT_ORGANIZ { get => Get<int>(); set => Set(value); }
        public int ADD_CITIZEN { get => Get<int>(); set => Set(value); }
        public int EDIT_CITIZEN { get => Get<int>(); set => Set(value); }
        public int EXEC_RESOLUTION { get => Get<int>(); set => Set(value); }
        public int SEV_ALLOW_DELIVERY { get => Get<int>(); set => Set(value); }
        public int FILE_DONT_DEL { get => Get<int>(); set => Set(value); }
        public int FILE_LOCK { get => Get<int>(); set => Set(value); }
        public string DUE_CARD { get => Get<string>(); set => Set(value); }
        public long? ISN_CABINET { get => Get<long?>(); set => Set(value); }
        public string REG_DOCGROUPS { get => Get<string>(); set => Set(value); }
        public UserRights Rights => new UserRights(this);
        public UserParms Parms => new UserParms(this);
        public new USER_CL_Ref Ref => (USER_CL_Ref)base.Ref;

        internal static IEnumerable<string> Items(string list) =>
            (list ?? "").Split(',').Select(i => i.Trim()).Where(i => i.Length > 0);

        /// <summary>Whether the user may read a row of this access grade (see SECURLEVELS).</summary>
        internal bool IsClearedFor(long? securlevel)
        {
            if (securlevel == null) return true;
            var grade = new SECURITY_CL_Ref(securlevel.Value).Entity;
            if (grade == null || grade.CONFIDENTIONAL != 1) return true;
            return Items(SECURLEVELS).Contains(securlevel.Value.ToString());
        }
    }

    public class USER_CL_Ref : EntityRef<USER_CL_Entity>
    {
        public USER_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    /// <summary>The rights of a user, as its row holds them.</summary>
    public class UserRights
    {
        readonly USER_CL_Entity _user;
        internal UserRights(USER_CL_Entity user) { _user = user; }

        public bool HasTechRight(TechRight right) => USER_CL_Entity.Items(_user.TECH_RIGHTS).Contains(right.ToString());
        public bool HasAddOrganization => _user.ADD_ORGANIZ == 1;
        public bool HasEditOrganization => _user.EDIT_ORGANIZ == 1;
        public bool HasAddCitizen => _user.ADD_CITIZEN == 1;
        public bool HasEditCitizen => _user.EDIT_CITIZEN == 1;
        public bool HasExecResolution => _user.EXEC_RESOLUTION == 1;
    }

    /// <summary>The parameters of a user, as its row holds them.</summary>
    public class UserParms
    {
        readonly USER_CL_Entity _user;
        internal UserParms(USER_CL_Entity user) { _user = user; }

        public bool SEV_ALLOW_DELIVERY => _user.SEV_ALLOW_DELIVERY == 1;
        public bool FileDontDel => _user.FILE_DONT_DEL == 1;
        public bool FileLock => _user.FILE_LOCK == 1;
    }

    public enum TechRight
    {
        tr_CanEditVisaTypeList,
        tr_CanEditReplyStatusList,
        tr_CanSecurityClassification,
        tr_CanEditRubricator,
        tr_CanEditResolutionCategories,
        tr_CanEditOrganizationList,
        tr_CanEditRegionList,
        tr_CanEditDeliveryWays,
        tr_CanEditDocGroup,
        tr_CanEditLinkTypes,
        tr_CanEditDepartments,
    }

    /// <summary>A certificate of a user; the first by ISN_CERT_PROFILE is the user's own.</summary>
    public class USER_CERT_PROFILE_Entity : EntityBase
    {
        [Key] public long ISN_CERT_PROFILE { get => Get<long>(); set => Set(value); }
        public long ISN_USER { get => Get<long>(); set => Set(value); }
        public string ID_CERTIFICATE { get => Get<string>(); set => Set(value); }
    }

    /// <summary>A named list of classifier rows: CLASSIF_ID names the classifier (its table name),
    /// ISN_LCLASSIF the owning user (-99 = a system list). Its items are LISTITEM rows.</summary>
    public class USER_LISTS_Entity : EntityBase
    {
        [Key] public long ISN_LIST { get => Get<long>(); set => Set(value); }
        public string NAME { get => Get<string>(); set => Set(value); }
        public int LIST_KIND { get => Get<int>(); set => Set(value); }
        public string CLASSIF_ID { get => Get<string>(); set => Set(value); }
        public long ISN_LCLASSIF { get => Get<long>(); set => Set(value); }
        /// <summary>The items: what the criterion "LIST_ITEMS.REF_ISN" reaches.</summary>
        [Child("ISN_LIST")] public List<LISTITEM_Entity> LIST_ITEMS_List { get; set; } = new List<LISTITEM_Entity>();
        public new USER_LISTS_Ref Ref => (USER_LISTS_Ref)base.Ref;
    }

    public class USER_LISTS_Ref : EntityRef<USER_LISTS_Entity>
    {
        public USER_LISTS_Ref(long isn) : base(isn) { }
        public long ISN_LIST => (long)this["ISN_LIST"];
    }

    /// <summary>An item of a user list: REF_ISN is the ISN_NODE of the classifier row.</summary>
    public class LISTITEM_Entity : EntityBase
    {
        [Key] public long ISN_LIST { get => Get<long>(); set => Set(value); }
        [Key] public long REF_ISN { get => Get<long>(); set => Set(value); }
        public int WEIGHT { get => Get<int>(); set => Set(value); }
    }

    /// <summary>An address of an organisation (DUE_ORGANIZ) or a citizen (ISN_CITIZEN).</summary>
    public class ADDRESS_Entity : EntityBase
    {
        [Key] public long ISN_ADDRESS { get => Get<long>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public long? ISN_CITIZEN { get => Get<long?>(); set => Set(value); }
        public string ZIPCODE { get => Get<string>(); set => Set(value); }
        public string SETTLEMENT { get => Get<string>(); set => Set(value); }
        public string ADDRES { get => Get<string>(); set => Set(value); }
        public string DUE_REGION { get => Get<string>(); set => Set(value); }
        public int ORDERNUM { get => Get<int>(); set => Set(value); }
    }

    /// <summary>A citizen (a private person).</summary>
    public class CITIZEN_Entity : EntityBase
    {
        [Key] public long ISN_CITIZEN { get => Get<long>(); set => Set(value); }
        public string CLASSIF_NAME { get => Get<string>(); set => Set(value); }
        public int DELETED { get => Get<int>(); set => Set(value); }
        public long WEIGHT { get => Get<long>(); set => Set(value); }
        public string CITIZEN_SURNAME { get => Get<string>(); set => Set(value); }
        public string SNILS { get => Get<string>(); set => Set(value); }
        public string INN { get => Get<string>(); set => Set(value); }
        /// <summary>0 a man, 1 a woman.</summary>
        public int? SEX { get => Get<int?>(); set => Set(value); }
        public string SERIES { get => Get<string>(); set => Set(value); }
        public string N_PASPORT { get => Get<string>(); set => Set(value); }
        public string GIVEN { get => Get<string>(); set => Set(value); }
        public string CITIZEN_CITY { get => Get<string>(); set => Set(value); }
        public string CITIZEN_ADDR { get => Get<string>(); set => Set(value); }
        public string ZIPCODE { get => Get<string>(); set => Set(value); }
        public string DUE_REGION { get => Get<string>(); set => Set(value); }
        public string E_MAIL { get => Get<string>(); set => Set(value); }
        public string PHONE { get => Get<string>(); set => Set(value); }
        [Child("ISN_CITIZEN")] public List<ADDRESS_Entity> ADDRESS_List { get; set; } = new List<ADDRESS_Entity>();
        public new CITIZEN_Ref Ref => (CITIZEN_Ref)base.Ref;
    }

    public class CITIZEN_Ref : EntityRef<CITIZEN_Entity>
    {
        public CITIZEN_Ref(long isn) : base(isn) { }
        public long ISN_CITIZEN => (long)this["ISN_CITIZEN"];
    }

    /// <summary>A document group: RC_TYPE is the kind of its cards (<see cref="KIND_DOC"/>).</summary>
    public class DOCGROUP_CL_Entity : ClassifTree
    {
        public int? RC_TYPE { get => Get<int?>(); set => Set(value); }
        public string SHABLON { get => Get<string>(); set => Set(value); }
        public string PRJ_SHABLON { get => Get<string>(); set => Set(value); }
        public int? COPY_NUMBER_FLAG { get => Get<int?>(); set => Set(value); }
        public int? COPY_NUMBER_FLAG_PRJ { get => Get<int?>(); set => Set(value); }
        public int? TEST_UNIQ_FLAG { get => Get<int?>(); set => Set(value); }
        public int? PRJ_TEST_UNIQ_FLAG { get => Get<int?>(); set => Set(value); }
        public int? PRJ_NUM_FLAG { get => Get<int?>(); set => Set(value); }
        /// <summary>Days from a card's date to its plan date.</summary>
        public int? PLAN_TERM { get => Get<int?>(); set => Set(value); }
        /// <summary>The additional fields of the group's cards, in row order.</summary>
        [Child("DUE_DOCGROUP", "DUE")] public List<AR_DOCGROUP_Entity> AR_DOCGROUP_List { get; set; } = new List<AR_DOCGROUP_Entity>();
        /// <summary>A group with no group under it.</summary>
        public bool IsLeaf() => !Briraria.Delo.Common.EntityHelper.Search<DOCGROUP_CL_Entity>(new Briraria.Delo.Common.SearchArguments { Criteria = { { "DUE", DUE + "%" } } }).Any(g => g.DUE != DUE);
        public new DOCGROUP_CL_Ref Ref => (DOCGROUP_CL_Ref)base.Ref;
    }

    public class DOCGROUP_CL_Ref : EntityRef<DOCGROUP_CL_Entity>
    {
        public DOCGROUP_CL_Ref(string due) : base(due) { }
        public string DUE => (string)this["DUE"];
    }

    /// <summary>An additional field of a document group, with its default value.</summary>
    public class AR_DOCGROUP_Entity : EntityBase
    {
        [Key] public string DUE_DOCGROUP { get => Get<string>(); set => Set(value); }
        [Key] public long ISN_AR_DESCRIPT { get => Get<long>(); set => Set(value); }
        public string DEF_VALUE { get => Get<string>(); set => Set(value); }
        public AR_DESCRIPT_Ref AR_DESCRIPT_Ref => new AR_DESCRIPT_Ref(ISN_AR_DESCRIPT);
    }

    /// <summary>The description of an additional field: API_NAME names the column of
    /// AR_RC_VALUE / AR_PRJ_VALUE (in upper case); AR_TYPE is text, flag, date or decimal.</summary>
    public class AR_DESCRIPT_Entity : EntityBase
    {
        [Key] public long ISN_AR_DESCRIPT { get => Get<long>(); set => Set(value); }
        public string UI_NAME { get => Get<string>(); set => Set(value); }
        public string API_NAME { get => Get<string>(); set => Set(value); }
        public string AR_TYPE { get => Get<string>(); set => Set(value); }
        public int SEND_ENABLED { get => Get<int>(); set => Set(value); }
        public int? MAX_LEN { get => Get<int?>(); set => Set(value); }
        public int? AR_PRECISION { get => Get<int?>(); set => Set(value); }
        public decimal? MIN_VAL { get => Get<decimal?>(); set => Set(value); }
        public decimal? MAX_VAL { get => Get<decimal?>(); set => Set(value); }
        public int USE_LIST_FLAG { get => Get<int>(); set => Set(value); }
        /// <summary>1: a field of the card's rubrics (AR_RUBRIC_VALUE), not of the card.</summary>
        public int RUBRIC_FLAG { get => Get<int>(); set => Set(value); }
        [Child("ISN_AR_DESCRIPT")] public List<AR_VALUE_LIST_Entity> AR_VALUE_LIST_List { get; set; } = new List<AR_VALUE_LIST_Entity>();
        public new AR_DESCRIPT_Ref Ref => (AR_DESCRIPT_Ref)base.Ref;
    }

    public class AR_DESCRIPT_Ref : EntityRef<AR_DESCRIPT_Entity>
    {
        public AR_DESCRIPT_Ref(long isn) : base(isn) { }
        public long ISN_AR_DESCRIPT => (long)this["ISN_AR_DESCRIPT"];
    }

    /// <summary>An allowed value of an additional field that takes its values from a list.</summary>
    public class AR_VALUE_LIST_Entity : EntityBase
    {
        [Key] public long ISN_AR_DESCRIPT { get => Get<long>(); set => Set(value); }
        [Key] public string VALUE { get => Get<string>(); set => Set(value); }
    }

    /// <summary>An access grade; CONFIDENTIONAL 1 makes it confidential.</summary>
    public class SECURITY_CL_Entity : ClassifEntity
    {
        public int CONFIDENTIONAL { get => Get<int>(); set => Set(value); }
        public new SECURITY_CL_Ref Ref => (SECURITY_CL_Ref)base.Ref;
    }

    public class SECURITY_CL_Ref : EntityRef<SECURITY_CL_Entity>
    {
        public SECURITY_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class LINK_CL_Entity : ClassifEntity
    {
        public int LINK_TYPE { get => Get<int>(); set => Set(value); }
        public int LINK_DIR { get => Get<int>(); set => Set(value); }
        public long? ISN_PARE_LINK { get => Get<long?>(); set => Set(value); }
        public new LINK_CL_Ref Ref => (LINK_CL_Ref)base.Ref;
    }

    public class LINK_CL_Ref : EntityRef<LINK_CL_Entity>
    {
        public LINK_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class RUBRIC_CL_Entity : ClassifTree
    {
        public new RUBRIC_CL_Ref Ref => (RUBRIC_CL_Ref)base.Ref;
    }

    public class RUBRIC_CL_Ref : EntityRef<RUBRIC_CL_Entity>
    {
        public RUBRIC_CL_Ref(string due) : base(due) { }
        public string DUE => (string)this["DUE"];
    }

    public class REGION_CL_Entity : ClassifTree
    {
        public new REGION_CL_Ref Ref => (REGION_CL_Ref)base.Ref;
    }

    public class REGION_CL_Ref : EntityRef<REGION_CL_Entity>
    {
        public REGION_CL_Ref(string due) : base(due) { }
        public string DUE => (string)this["DUE"];
    }

    public class DELIVERY_CL_Entity : ClassifEntity
    {
        public new DELIVERY_CL_Ref Ref => (DELIVERY_CL_Ref)base.Ref;
    }

    public class DELIVERY_CL_Ref : EntityRef<DELIVERY_CL_Entity>
    {
        public DELIVERY_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class VISA_TYPE_CL_Entity : ClassifEntity
    {
        public new VISA_TYPE_CL_Ref Ref => (VISA_TYPE_CL_Ref)base.Ref;
    }

    public class VISA_TYPE_CL_Ref : EntityRef<VISA_TYPE_CL_Entity>
    {
        public VISA_TYPE_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class STATUS_REPLY_CL_Entity : ClassifEntity
    {
        public new STATUS_REPLY_CL_Ref Ref => (STATUS_REPLY_CL_Ref)base.Ref;
    }

    public class STATUS_REPLY_CL_Ref : EntityRef<STATUS_REPLY_CL_Entity>
    {
        public STATUS_REPLY_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class RESOLUTION_CATEGORY_CL_Entity : ClassifEntity
    {
        public new RESOLUTION_CATEGORY_CL_Ref Ref => (RESOLUTION_CATEGORY_CL_Ref)base.Ref;
    }

    public class RESOLUTION_CATEGORY_CL_Ref : EntityRef<RESOLUTION_CATEGORY_CL_Entity>
    {
        public RESOLUTION_CATEGORY_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class SIGN_KIND_CL_Entity : ClassifEntity
    {
        public new SIGN_KIND_CL_Ref Ref => (SIGN_KIND_CL_Ref)base.Ref;
    }

    public class SIGN_KIND_CL_Ref : EntityRef<SIGN_KIND_CL_Entity>
    {
        public SIGN_KIND_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class RESPRJ_PRIORITY_CL_Entity : ClassifEntity
    {
        public new RESPRJ_PRIORITY_CL_Ref Ref => (RESPRJ_PRIORITY_CL_Ref)base.Ref;
    }

    public class RESPRJ_PRIORITY_CL_Ref : EntityRef<RESPRJ_PRIORITY_CL_Entity>
    {
        public RESPRJ_PRIORITY_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class RESPRJ_STATUS_CL_Entity : ClassifEntity
    {
        public new RESPRJ_STATUS_CL_Ref Ref => (RESPRJ_STATUS_CL_Ref)base.Ref;
    }

    public class RESPRJ_STATUS_CL_Ref : EntityRef<RESPRJ_STATUS_CL_Entity>
    {
        public RESPRJ_STATUS_CL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    /// <summary>A cabinet and its folders.</summary>
    public class CABINET_Entity : EntityBase
    {
        [Key] public long ISN_CABINET { get => Get<long>(); set => Set(value); }
        public string CABINET_NAME { get => Get<string>(); set => Set(value); }
        [Child("ISN_CABINET")] public List<FOLDER_Entity> FOLDER_List { get; set; } = new List<FOLDER_Entity>();
        public new CABINET_Ref Ref => (CABINET_Ref)base.Ref;
    }

    public class CABINET_Ref : EntityRef<CABINET_Entity>
    {
        public CABINET_Ref(long isn) : base(isn) { }
        public long ISN_CABINET => (long)this["ISN_CABINET"];
    }

    public class FOLDER_Entity : EntityBase
    {
        [Key] public long ISN_FOLDER { get => Get<long>(); set => Set(value); }
        public long ISN_CABINET { get => Get<long>(); set => Set(value); }
        public int FOLDER_KIND { get => Get<int>(); set => Set(value); }
        public int USER_COUNT { get => Get<int>(); set => Set(value); }
    }

    /// <summary>A card index: a department (by DUE) that keeps cards.</summary>
    public class CARD_Entity : EntityBase
    {
        [Key] public string DUE { get => Get<string>(); set => Set(value); }
        public string CARD_NAME { get => Get<string>(); set => Set(value); }
        public new CARD_Ref Ref => (CARD_Ref)base.Ref;
    }

    public class CARD_Ref : EntityRef<CARD_Entity>
    {
        public CARD_Ref(string due) : base(due) { }
        public string DUE => (string)this["DUE"];
    }

    /// <summary>The one row that names the organisation owning this system.</summary>
    public class DELO_OWNER_Entity : EntityBase
    {
        [Key] public long ISN_OWNER { get => Get<long>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public string NAME { get => Get<string>(); set => Set(value); }
        public string SYS_ID { get => Get<string>(); set => Set(value); }
        public string SYS_NAME { get => Get<string>(); set => Set(value); }
        public string SYS_VERSION { get => Get<string>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
    }

    public class DELO_OWNER_Ref : EntityRef<DELO_OWNER_Entity>
    {
        public DELO_OWNER_Ref() : base(1L) { }
    }
}
