// Stand-in for the host program's platform API: document cards, projects and their rows.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briraria.Delo96.Api.Entities
{
    /// <summary>A registered document. Its rows (senders, addressees, files, links ...) carry the
    /// card's ISN in ISN_REF_DOC.</summary>
    public class DOC_RC_Entity : EntityBase
    {
        [Key] public long ISN_DOC { get => Get<long>(); set => Set(value); }
        public KIND_DOC KIND_DOC { get => Get<KIND_DOC>(); set => Set(value); }
        public string DUE_DOCGROUP { get => Get<string>(); set => Set(value); }
        public string FREE_NUM { get => Get<string>(); set => Set(value); }
        public int ORDER_NUM { get => Get<int>(); set => Set(value); }
        public DateTime DOC_DATE { get => Get<DateTime>(); set => Set(value); }
        public DateTime? RECEIPT_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DateTime INS_DATE { get => Get<DateTime>(); set => Set(value); }
        public long? ISN_DELIVERY { get => Get<long?>(); set => Set(value); }
        public string ANNOTAT { get => Get<string>(); set => Set(value); }
        public string CONSISTS { get => Get<string>(); set => Set(value); }
        public string NOTE { get => Get<string>(); set => Set(value); }
        public int? E_DOCUMENT { get => Get<int?>(); set => Set(value); }
        public string SENDER_NUM { get => Get<string>(); set => Set(value); }
        public int? ISCOLLECTIVE { get => Get<int?>(); set => Set(value); }
        public int ANONIM { get => Get<int>(); set => Set(value); }
        public long? SECURLEVEL { get => Get<long?>(); set => Set(value); }
        public DateTime? PLAN_DATE { get => Get<DateTime?>(); set => Set(value); }
        public int? CITO { get => Get<int?>(); set => Set(value); }
        [Child("ISN_REF_DOC")] public List<REF_CORRESP_Entity> REF_CORRESP_List { get; set; } = new List<REF_CORRESP_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_SEND_Entity> REF_SEND_List { get; set; } = new List<REF_SEND_Entity>();
        [Child("ISN_REF_DOC")] public List<DOC_WHO_Entity> DOC_WHO_List { get; set; } = new List<DOC_WHO_Entity>();
        [Child("ISN_REF_DOC")] public List<DOC_SIGN_Entity> DOC_SIGN_List { get; set; } = new List<DOC_SIGN_Entity>();
        [Child("ISN_REF_DOC")] public List<DOC_EXE_Entity> DOC_EXE_List { get; set; } = new List<DOC_EXE_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_LETTER_Entity> REF_LETTER_List { get; set; } = new List<REF_LETTER_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_RUBRIC_Entity> REF_RUBRIC_List { get; set; } = new List<REF_RUBRIC_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_FILE_Entity> REF_FILE_List { get; set; } = new List<REF_FILE_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_LINK_Entity> REF_LINK_List { get; set; } = new List<REF_LINK_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_SOISP_Entity> REF_SOISP_List { get; set; } = new List<REF_SOISP_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_VISA_Entity> REF_VISA_List { get; set; } = new List<REF_VISA_Entity>();
        [Child("ISN_REF_DOC")] public List<FORWARD_Entity> FORWARD_List { get; set; } = new List<FORWARD_Entity>();
        [Child("ISN_DOC")] public List<AR_RC_VALUE_Entity> AR_RC_VALUE_List { get; set; } = new List<AR_RC_VALUE_Entity>();
        public DOCGROUP_CL_Ref DOCGROUP_Ref => DUE_DOCGROUP == null ? null : new DOCGROUP_CL_Ref(DUE_DOCGROUP);
        public SECURITY_CL_Ref SECURITY_CL_Ref => SECURLEVEL == null ? null : new SECURITY_CL_Ref(SECURLEVEL.Value);
        public new DOC_RC_Ref Ref => (DOC_RC_Ref)base.Ref;
    }

    public class DOC_RC_Ref : EntityRef<DOC_RC_Entity>
    {
        public DOC_RC_Ref(long isn) : base(isn) { }
        public long ISN_DOC => (long)this["ISN_DOC"];
    }

    /// <summary>A draft project. Versions share ISN_PRJ_BATCH; one of them has CURRENT_FLAG 1.</summary>
    public class PRJ_RC_Entity : EntityBase
    {
        [Key] public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public long ISN_PRJ_BATCH { get => Get<long>(); set => Set(value); }
        public int PRJ_VERSION { get => Get<int>(); set => Set(value); }
        public int CURRENT_FLAG { get => Get<int>(); set => Set(value); }
        public int PRJ_STAGE { get => Get<int>(); set => Set(value); }
        public string DUE_DOCGROUP { get => Get<string>(); set => Set(value); }
        public string FREE_NUM { get => Get<string>(); set => Set(value); }
        public int ORDER_NUM { get => Get<int>(); set => Set(value); }
        public DateTime PRJ_DATE { get => Get<DateTime>(); set => Set(value); }
        public DateTime INS_DATE { get => Get<DateTime>(); set => Set(value); }
        public string CONSISTS { get => Get<string>(); set => Set(value); }
        public string ANNOTAT { get => Get<string>(); set => Set(value); }
        public string NOTE { get => Get<string>(); set => Set(value); }
        public int? E_DOCUMENT { get => Get<int?>(); set => Set(value); }
        public long? SECURLEVEL { get => Get<long?>(); set => Set(value); }
        public DateTime? PLAN_DATE { get => Get<DateTime?>(); set => Set(value); }
        [Child("ISN_PRJ")] public List<PRJ_VISA_SIGN_Entity> PRJ_VISA_SIGN_List { get; set; } = new List<PRJ_VISA_SIGN_Entity>();
        [Child("ISN_PRJ")] public List<PRJ_EXEC_Entity> PRJ_EXEC_List { get; set; } = new List<PRJ_EXEC_Entity>();
        [Child("ISN_PRJ")] public List<PRJ_REF_SEND_Entity> PRJ_REF_SEND_List { get; set; } = new List<PRJ_REF_SEND_Entity>();
        [Child("ISN_PRJ")] public List<PRJ_REF_RUBRIC_Entity> PRJ_REF_RUBRIC_List { get; set; } = new List<PRJ_REF_RUBRIC_Entity>();
        [Child("ISN_PRJ")] public List<AR_PRJ_VALUE_Entity> AR_PRJ_VALUE_List { get; set; } = new List<AR_PRJ_VALUE_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_FILE_Entity> REF_FILE_List { get; set; } = new List<REF_FILE_Entity>();
        [Child("ISN_REF_DOC")] public List<REF_LINK_Entity> REF_LINK_List { get; set; } = new List<REF_LINK_Entity>();
        public DOCGROUP_CL_Ref DOCGROUP_Ref => DUE_DOCGROUP == null ? null : new DOCGROUP_CL_Ref(DUE_DOCGROUP);
        public SECURITY_CL_Ref SECURITY_CL_Ref => SECURLEVEL == null ? null : new SECURITY_CL_Ref(SECURLEVEL.Value);
        public new PRJ_RC_Ref Ref => (PRJ_RC_Ref)base.Ref;

        /// <summary>A current version makes the other versions of its batch not current.</summary>
        internal override void OnWriting(Briraria.Delo.Common.Store store)
        {
            if (CURRENT_FLAG != 1) return;
            string batch = ISN_PRJ_BATCH.ToString(System.Globalization.CultureInfo.InvariantCulture), self = ISN_PRJ.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (var row in store.Table("PRJ_RC"))
                if (row.TryGetValue("ISN_PRJ_BATCH", out string rowBatch) && rowBatch == batch && row.TryGetValue("ISN_PRJ", out string rowIsn) && rowIsn != self)
                    row["CURRENT_FLAG"] = "0";
        }
    }

    public class PRJ_RC_Ref : EntityRef<PRJ_RC_Entity>
    {
        public PRJ_RC_Ref(long isn) : base(isn) { }
        public long ISN_PRJ => (long)this["ISN_PRJ"];
    }

    /// <summary>A file of a card, project or resolution: ISN_REF_DOC holds the owner's ISN (ISNs
    /// come from one sequence, so they never clash). The bytes are kept by the store, see
    /// <see cref="Briraria.Delo96.Api.RefFileHelper"/>. CATEGORY: null for a card or project file,
    /// a visa person's DUE for an approval file, an ISN_REPLY for a reply file,
    /// <see cref="ResHardCopyCategory"/> for the hard copy of a task.</summary>
    public class REF_FILE_Entity : EntityBase
    {
        public const string ResHardCopyCategory = "RES_HARD_COPY";

        [Key] public long ISN_REF_FILE { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string NAME { get => Get<string>(); set => Set(value); }
        public string DESCRIPTION { get => Get<string>(); set => Set(value); }
        public string CATEGORY { get => Get<string>(); set => Set(value); }
        /// <summary>Size in bytes.</summary>
        public int? FILESIZE { get => Get<int?>(); set => Set(value); }
        public int? SEND_ENABLED { get => Get<int?>(); set => Set(value); }
        public long? SECURLEVEL { get => Get<long?>(); set => Set(value); }
        public int? ACCESS_MODE { get => Get<int?>(); set => Set(value); }
        public int IS_HIDDEN { get => Get<int>(); set => Set(value); }
        public int APPLY_EDS { get => Get<int>(); set => Set(value); }
        public int LOCK_FLAG { get => Get<int>(); set => Set(value); }
        public int DONTDEL_FLAG { get => Get<int>(); set => Set(value); }
        public int ORDERNUM { get => Get<int>(); set => Set(value); }
        public long? ISN_FILE_TYPE { get => Get<long?>(); set => Set(value); }
        public DateTime? UPD_DATE { get => Get<DateTime?>(); set => Set(value); }
        public int? EDS_CNT { get => Get<int?>(); set => Set(value); }
        public long? ISN_FILELINK { get => Get<long?>(); set => Set(value); }
        public long? ISN_USER_DONTDEL { get => Get<long?>(); set => Set(value); }
        public int? SCAN_NUM { get => Get<int?>(); set => Set(value); }
        [Child("ISN_REF_FILE")] public List<REF_FILE_EDS_Entity> REF_FILE_EDS_List { get; set; } = new List<REF_FILE_EDS_Entity>();
        public bool IsResHardCopy => CATEGORY == ResHardCopyCategory;
        public SECURITY_CL_Ref SECURITY_CL_Ref => SECURLEVEL == null ? null : new SECURITY_CL_Ref(SECURLEVEL.Value);
        public new REF_FILE_Ref Ref => (REF_FILE_Ref)base.Ref;
    }

    public class REF_FILE_Ref : EntityRef<REF_FILE_Entity>
    {
        public REF_FILE_Ref(long isn) : base(isn) { }
        public long ISN_REF_FILE => (long)this["ISN_REF_FILE"];
    }

    /// <summary>A signature of a file; its bytes are kept by the store under "REF_FILE_EDS".</summary>
    public class REF_FILE_EDS_Entity : EntityBase
    {
        [Key] public long ISN_REF_FILE_EDS { get => Get<long>(); set => Set(value); }
        public long ISN_REF_FILE { get => Get<long>(); set => Set(value); }
        public string CERTIFICATE_OWNER { get => Get<string>(); set => Set(value); }
        public string ID_CERTIFICATE { get => Get<string>(); set => Set(value); }
        public string SIGN_TEXT { get => Get<string>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public DateTime? SIGNING_DATE { get => Get<DateTime?>(); set => Set(value); }
        public long ISN_USER { get => Get<long>(); set => Set(value); }
        public long? ISN_SIGN_KIND { get => Get<long?>(); set => Set(value); }
        public new REF_FILE_EDS_Ref Ref => (REF_FILE_EDS_Ref)base.Ref;
    }

    public class REF_FILE_EDS_Ref : EntityRef<REF_FILE_EDS_Entity>
    {
        public REF_FILE_EDS_Ref(long isn) : base(isn) { }
        public long ISN_REF_FILE_EDS => (long)this["ISN_REF_FILE_EDS"];
    }

    /// <summary>A resolution (KIND_RESOLUTION 1) or an item (2) of a card; ISN_REF_DOC is the card.
    /// One that is not sent yet (SEND_DATE empty) is a draft, a resolution project.</summary>
    public class RESOLUTION_Entity : EntityBase
    {
        [Key] public long ISN_RESOLUTION { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public long? ISN_PARENT_RESOLUTION { get => Get<long?>(); set => Set(value); }
        public int KIND_RESOLUTION { get => Get<int>(); set => Set(value); }
        public string RESOLUTION_TEXT { get => Get<string>(); set => Set(value); }
        public string NOTE { get => Get<string>(); set => Set(value); }
        public string ITEM_NUMBER { get => Get<string>(); set => Set(value); }
        public int CONFIDENTIONAL { get => Get<int>(); set => Set(value); }
        public DateTime? SEND_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? RESOLUTION_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? PLAN_DATE { get => Get<DateTime?>(); set => Set(value); }
        /// <summary>The author (a DEPARTMENT DUE).</summary>
        public string DUE { get => Get<string>(); set => Set(value); }
        public string DUE_CONTROLLER { get => Get<string>(); set => Set(value); }
        public int? CONTROL_STATE { get => Get<int?>(); set => Set(value); }
        public string SUMMARY { get => Get<string>(); set => Set(value); }
        public DateTime? FACT_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? INTERIM_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string RESUME { get => Get<string>(); set => Set(value); }
        public long? ISN_CATEGORY { get => Get<long?>(); set => Set(value); }
        public long? ISN_RESPRJ_PRIORITY { get => Get<long?>(); set => Set(value); }
        public long? RESPRJ_STATUS { get => Get<long?>(); set => Set(value); }
        [Child("ISN_REF_DOC")] public List<REF_FILE_Entity> REF_FILE_List { get; set; } = new List<REF_FILE_Entity>();
        [Child("ISN_RESOLUTION")] public List<REPLY_Entity> REPLY_List { get; set; } = new List<REPLY_Entity>();
        public bool IsResolution => KIND_RESOLUTION == 1;
        public bool IsItem => KIND_RESOLUTION == 2;
        public bool IsResProject => SEND_DATE == null;
        public RESOLUTION_Ref PARENT_RESOLUTION_Ref => ISN_PARENT_RESOLUTION == null ? null : new RESOLUTION_Ref(ISN_PARENT_RESOLUTION.Value);
        public DOC_RC_Ref DOC_Ref => ISN_REF_DOC == 0 ? null : new DOC_RC_Ref(ISN_REF_DOC);
        public DEPARTMENT_Ref AUTHOR_Ref => DUE == null ? null : new DEPARTMENT_Ref(DUE);
        public DEPARTMENT_Ref CONTROLLER_Ref => DUE_CONTROLLER == null ? null : new DEPARTMENT_Ref(DUE_CONTROLLER);
        public RESOLUTION_CATEGORY_CL_Ref CATEGORY_Ref => ISN_CATEGORY == null ? null : new RESOLUTION_CATEGORY_CL_Ref(ISN_CATEGORY.Value);
        public RESPRJ_PRIORITY_CL_Ref RESPRJ_PRIORITY_Ref => ISN_RESPRJ_PRIORITY == null ? null : new RESPRJ_PRIORITY_CL_Ref(ISN_RESPRJ_PRIORITY.Value);
        public RESPRJ_STATUS_CL_Ref RESPRJ_STATUS_Ref => RESPRJ_STATUS == null ? null : new RESPRJ_STATUS_CL_Ref(RESPRJ_STATUS.Value);
        public new RESOLUTION_Ref Ref => (RESOLUTION_Ref)base.Ref;
    }

    public class RESOLUTION_Ref : EntityRef<RESOLUTION_Entity>
    {
        public RESOLUTION_Ref(long isn) : base(isn) { }
        public long ISN_RESOLUTION => (long)this["ISN_RESOLUTION"];
    }

    /// <summary>An executor of a resolution and the executor's report.</summary>
    public class REPLY_Entity : EntityBase
    {
        [Key] public long ISN_REPLY { get => Get<long>(); set => Set(value); }
        public long ISN_RESOLUTION { get => Get<long>(); set => Set(value); }
        public string DUE { get => Get<string>(); set => Set(value); }
        public int MAIN_FLAG { get => Get<int>(); set => Set(value); }
        public long? ISN_STATUS_REPLY { get => Get<long?>(); set => Set(value); }
        public string REPLY_TEXT { get => Get<string>(); set => Set(value); }
        public DateTime? REPLY_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE == null ? null : new DEPARTMENT_Ref(DUE);
        public STATUS_REPLY_CL_Ref STATUS_REPLY_Ref => ISN_STATUS_REPLY == null ? null : new STATUS_REPLY_CL_Ref(ISN_STATUS_REPLY.Value);
        public new REPLY_Ref Ref => (REPLY_Ref)base.Ref;
    }

    public class REPLY_Ref : EntityRef<REPLY_Entity>
    {
        public REPLY_Ref(long isn) : base(isn) { }
        public long ISN_REPLY => (long)this["ISN_REPLY"];
    }

    /// <summary>An addressee of a card: an organisation (with a contact), a department or a
    /// citizen. ISN_REESTR 0 = not sent, -3 = queued for exchange.</summary>
    public class REF_SEND_Entity : EntityBase
    {
        [Key] public long ISN_REF_SEND { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public long? ISN_CONTACT { get => Get<long?>(); set => Set(value); }
        public string SEND_PERSON { get => Get<string>(); set => Set(value); }
        public string DUE_DEP { get => Get<string>(); set => Set(value); }
        public long? ISN_CITIZEN { get => Get<long?>(); set => Set(value); }
        public DateTime? SEND_DATE { get => Get<DateTime?>(); set => Set(value); }
        public long? ISN_DELIVERY { get => Get<long?>(); set => Set(value); }
        public long ISN_REESTR { get => Get<long>(); set => Set(value); }
        /// <summary>1 awaiting registration, 2 registered, 3 refused.</summary>
        public int? ANSWER { get => Get<int?>(); set => Set(value); }
        public DateTime? ANSWER_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string REG_N { get => Get<string>(); set => Set(value); }
        public DateTime? REG_DATE { get => Get<DateTime?>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public CONTACT_Ref CONTACT_Ref => ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value);
        public DEPARTMENT_Ref DEP_Ref => DUE_DEP == null ? null : new DEPARTMENT_Ref(DUE_DEP);
        public CITIZEN_Ref CITIZEN_Ref => ISN_CITIZEN == null ? null : new CITIZEN_Ref(ISN_CITIZEN.Value);
        public DELIVERY_CL_Ref DELIVERY_Ref => ISN_DELIVERY == null ? null : new DELIVERY_CL_Ref(ISN_DELIVERY.Value);
    }

    public class PRJ_REF_SEND_Entity : EntityBase
    {
        [Key] public long ISN_PRJ_REF_SEND { get => Get<long>(); set => Set(value); }
        public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public string CONSISTS { get => Get<string>(); set => Set(value); }
        public long? ISN_DELIVERY { get => Get<long?>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public long? ISN_CONTACT { get => Get<long?>(); set => Set(value); }
        public string SEND_PERSON { get => Get<string>(); set => Set(value); }
        public string DUE_DEP { get => Get<string>(); set => Set(value); }
        public long? ISN_CITIZEN { get => Get<long?>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public CONTACT_Ref CONTACT_Ref => ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value);
        public DEPARTMENT_Ref DEP_Ref => DUE_DEP == null ? null : new DEPARTMENT_Ref(DUE_DEP);
        public CITIZEN_Ref CITIZEN_Ref => ISN_CITIZEN == null ? null : new CITIZEN_Ref(ISN_CITIZEN.Value);
        public DELIVERY_CL_Ref DELIVERY_Ref => ISN_DELIVERY == null ? null : new DELIVERY_CL_Ref(ISN_DELIVERY.Value);
    }

    /// <summary>A correspondent of a card: CORRESP_KIND 1 the author, 2 an accompanying letter.</summary>
    public class REF_CORRESP_Entity : EntityBase
    {
        [Key] public long ISN_REF_CORRESP { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public int CORRESP_KIND { get => Get<int>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public long? ISN_CONTACT { get => Get<long?>(); set => Set(value); }
        public string CORRESP_NUM { get => Get<string>(); set => Set(value); }
        public DateTime? CORRESP_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string CORRESP_SIGN { get => Get<string>(); set => Set(value); }
        public int ORDERNUM { get => Get<int>(); set => Set(value); }
        public string CONSISTS { get => Get<string>(); set => Set(value); }
        public string ANNOTAT { get => Get<string>(); set => Set(value); }
        public string NOTE { get => Get<string>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public CONTACT_Ref CONTACT_Ref => ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value);
    }

    /// <summary>A citizen author of a letter.</summary>
    public class REF_LETTER_Entity : EntityBase
    {
        [Key] public long ISN_REF_LETTER { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public long ISN_CITIZEN { get => Get<long>(); set => Set(value); }
        public CITIZEN_Ref CITIZEN_Ref => ISN_CITIZEN == 0 ? null : new CITIZEN_Ref(ISN_CITIZEN);
    }

    /// <summary>An internal addressee of a card.</summary>
    public class DOC_WHO_Entity : EntityBase
    {
        [Key] public long ISN_DOC_WHO { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON);
    }

    /// <summary>A signer of an outgoing card.</summary>
    public class DOC_SIGN_Entity : EntityBase
    {
        [Key] public long ISN_DOC_SIGN { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public string SIGN_NUM { get => Get<string>(); set => Set(value); }
        public DateTime? SIGN_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON);
    }

    /// <summary>A writer (executor) of an outgoing card.</summary>
    public class DOC_EXE_Entity : EntityBase
    {
        [Key] public long ISN_DOC_EXE { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON);
    }

    /// <summary>A co-executor organisation of an outgoing card.</summary>
    public class REF_SOISP_Entity : EntityBase
    {
        [Key] public long ISN_REF_SOISP { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public long? ISN_CONTACT { get => Get<long?>(); set => Set(value); }
        public string SOISP_NUM { get => Get<string>(); set => Set(value); }
        public DateTime? SOISP_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string SOISP_PERSON { get => Get<string>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public CONTACT_Ref CONTACT_Ref => ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value);
    }

    /// <summary>A visa of an outgoing card.</summary>
    public class REF_VISA_Entity : EntityBase
    {
        [Key] public long ISN_REF_VISA { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public DateTime? VISA_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string NOTE { get => Get<string>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON);
    }

    public class REF_RUBRIC_Entity : EntityBase
    {
        [Key] public long ISN_REF_RUBRIC { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public KIND_DOC KIND_DOC { get => Get<KIND_DOC>(); set => Set(value); }
        public int ORDERNUM { get => Get<int>(); set => Set(value); }
        public string DUE_RUBRIC { get => Get<string>(); set => Set(value); }
        [Child("ISN_REF_RUBRIC")] public List<AR_RUBRIC_VALUE_Entity> AR_RUBRIC_VALUE_List { get; set; } = new List<AR_RUBRIC_VALUE_Entity>();
        public RUBRIC_CL_Ref RUBRIC_Ref => DUE_RUBRIC == null ? null : new RUBRIC_CL_Ref(DUE_RUBRIC);
    }

    public class PRJ_REF_RUBRIC_Entity : EntityBase
    {
        [Key] public long ISN_PRJ_REF_RUBRIC { get => Get<long>(); set => Set(value); }
        public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public string DUE_RUBRIC { get => Get<string>(); set => Set(value); }
        public RUBRIC_CL_Ref RUBRIC_Ref => DUE_RUBRIC == null ? null : new RUBRIC_CL_Ref(DUE_RUBRIC);
    }

    /// <summary>A link of a card or project (ISN_REF_DOC) to another card or project
    /// (ISN_LINKED_DOC, of kind KIND_LINKED_DOC).</summary>
    public class REF_LINK_Entity : EntityBase
    {
        [Key] public long ISN_REF_LINK { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public long ISN_LINKED_DOC { get => Get<long>(); set => Set(value); }
        public KIND_DOC? KIND_LINKED_DOC { get => Get<KIND_DOC?>(); set => Set(value); }
        public long ISN_CLLINK { get => Get<long>(); set => Set(value); }
        public string LINKED_NUM { get => Get<string>(); set => Set(value); }
        public string URL_STR { get => Get<string>(); set => Set(value); }
        public DateTime? INS_DATE { get => Get<DateTime?>(); set => Set(value); }
        public LINK_CL_Ref CLLINK_Ref => ISN_CLLINK == 0 ? null : new LINK_CL_Ref(ISN_CLLINK);

        /// <summary>The linked project (KIND_LINKED_DOC PROJECT) or card (a document kind); null
        /// for a link to something that has no row here.</summary>
        public EntityBaseRef LINKED_Ref
        {
            get
            {
                if (ISN_LINKED_DOC == 0) return null;
                switch (KIND_LINKED_DOC)
                {
                    case KIND_DOC.PROJECT: return new PRJ_RC_Ref(ISN_LINKED_DOC);
                    case KIND_DOC.INCOMING:
                    case KIND_DOC.LETTER:
                    case KIND_DOC.OUTGOING: return new DOC_RC_Ref(ISN_LINKED_DOC);
                    default: return null;
                }
            }
        }

        public DOC_RC_Ref LINKED_DOC_Ref => LINKED_Ref as DOC_RC_Ref;
        public PRJ_RC_Ref LINKED_PRJ_Ref => LINKED_Ref as PRJ_RC_Ref;
    }

    /// <summary>A forwarding of a card to a department.</summary>
    public class FORWARD_Entity : EntityBase
    {
        [Key] public long ISN_FORWARD { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string DUE_ADRESAT { get => Get<string>(); set => Set(value); }
        public DateTime? SEND_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DEPARTMENT_Ref ADRESAT_Ref => DUE_ADRESAT == null ? null : new DEPARTMENT_Ref(DUE_ADRESAT);
    }

    /// <summary>A visa (KIND 2) or signature (KIND 1) of a project.</summary>
    public class PRJ_VISA_SIGN_Entity : EntityBase
    {
        [Key] public long ISN_PRJ_VISA_SIGN { get => Get<long>(); set => Set(value); }
        public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public int KIND { get => Get<int>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public string DUE_PERSON_PARENT { get => Get<string>(); set => Set(value); }
        public DateTime? REP_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string REP_TEXT { get => Get<string>(); set => Set(value); }
        public long? ISN_VISA_TYPE { get => Get<long?>(); set => Set(value); }
        public int? SIGN_TYPE { get => Get<int?>(); set => Set(value); }
        public DateTime? TERM_DATE { get => Get<DateTime?>(); set => Set(value); }
        public int? TERM { get => Get<int?>(); set => Set(value); }
        public int? TERM_FLAG { get => Get<int?>(); set => Set(value); }
        public int WAIT_FLAG { get => Get<int>(); set => Set(value); }
        public int? WEIGHT_SND { get => Get<int?>(); set => Set(value); }
        public DateTime? RECEIVE_DATE { get => Get<DateTime?>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON);
        public DEPARTMENT_Ref PERSON_PARENT_Ref => DUE_PERSON_PARENT == null ? null : new DEPARTMENT_Ref(DUE_PERSON_PARENT);
        public VISA_TYPE_CL_Ref VISA_TYPE_Ref => ISN_VISA_TYPE == null ? null : new VISA_TYPE_CL_Ref(ISN_VISA_TYPE.Value);
        public new PRJ_VISA_SIGN_Ref Ref => (PRJ_VISA_SIGN_Ref)base.Ref;
    }

    public class PRJ_VISA_SIGN_Ref : EntityRef<PRJ_VISA_SIGN_Entity>
    {
        public PRJ_VISA_SIGN_Ref(long isn) : base(isn) { }
        public long ISN_PRJ_VISA_SIGN => (long)this["ISN_PRJ_VISA_SIGN"];
    }

    /// <summary>An executor of a project and what that executor may do.</summary>
    public class PRJ_EXEC_Entity : EntityBase
    {
        [Key] public long ISN_PRJ_EXEC { get => Get<long>(); set => Set(value); }
        public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public string DUE_PERSON { get => Get<string>(); set => Set(value); }
        public string ADDINFO { get => Get<string>(); set => Set(value); }
        public int CAN_MANAGE_APPROVAL { get => Get<int>(); set => Set(value); }
        public int CAN_MANAGE_EXEC { get => Get<int>(); set => Set(value); }
        public int CAN_WORK_WITH_FILES { get => Get<int>(); set => Set(value); }
        public int CAN_WORK_WITH_PRJ { get => Get<int>(); set => Set(value); }
        public DEPARTMENT_Ref PERSON_Ref => DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON);
    }

    /// <summary>The additional fields of a card: one row, columns named by AR_DESCRIPT.API_NAME
    /// in upper case, read and written through the indexer and SetVal.</summary>
    public class AR_RC_VALUE_Entity : EntityBase
    {
        [Key] public long ISN_DOC { get => Get<long>(); set => Set(value); }
    }

    /// <summary>The additional fields of a project, like <see cref="AR_RC_VALUE_Entity"/>.</summary>
    public class AR_PRJ_VALUE_Entity : EntityBase
    {
        [Key] public long ISN_PRJ { get => Get<long>(); set => Set(value); }
    }

    /// <summary>The additional fields of a card's rubric.</summary>
    public class AR_RUBRIC_VALUE_Entity : EntityBase
    {
        [Key] public long ISN_REF_RUBRIC { get => Get<long>(); set => Set(value); }
    }

    /// <summary>A card (or one of its resolutions) put into a cabinet folder.</summary>
    public class DOC_FOLDER_ITEM_Entity : EntityBase
    {
        [Key] public long ISN_DOC_FOLDER_ITEM { get => Get<long>(); set => Set(value); }
        public long ISN_DOC { get => Get<long>(); set => Set(value); }
        public long ISN_FOLDER { get => Get<long>(); set => Set(value); }
        public long? ISN_RESOLUTION { get => Get<long?>(); set => Set(value); }
        public int HOLD { get => Get<int>(); set => Set(value); }
    }
}
