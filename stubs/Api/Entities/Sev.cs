// Stand-in for the host program's platform API: the exchange's own tables.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briraria.Delo96.Api.Entities
{
    /// <summary>The link of a local row (OBJECT_ID "ISN#n" or a DUE) to its exchange UID.</summary>
    public class SEV_ASSOCIATION_Entity : EntityBase
    {
        [Key] public string OBJECT_ID { get => Get<string>(); set => Set(value); }
        [Key] public string OBJECT_NAME { get => Get<string>(); set => Set(value); }
        public string GLOBAL_ID { get => Get<string>(); set => Set(value); }
        public string OWNER_ID { get => Get<string>(); set => Set(value); }
        public string SENDER_ID { get => Get<string>(); set => Set(value); }
        public new SEV_ASSOCIATION_Ref Ref => (SEV_ASSOCIATION_Ref)base.Ref;
    }

    public class SEV_ASSOCIATION_Ref : EntityRef<SEV_ASSOCIATION_Entity>
    {
        public SEV_ASSOCIATION_Ref(string objectId, string objectName) : base(objectId, objectName) { }
    }

    public class SEV_PARTICIPANT_Entity : ClassifEntity
    {
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
        public string ADDRESS { get => Get<string>(); set => Set(value); }
        public int CRYPT { get => Get<int>(); set => Set(value); }
        public long? ISN_CHANNEL { get => Get<long?>(); set => Set(value); }
        public ORGANIZ_CL_Ref ORGANIZ_Ref => DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ);
        public SEV_CHANNEL_Ref CHANNEL_Ref => ISN_CHANNEL == null ? null : new SEV_CHANNEL_Ref(ISN_CHANNEL.Value);
        /// <summary>The participant's rules, tried in this order (the order of the rows).</summary>
        [Child("ISN_PARTICIPANT")] public List<SEV_PARTICIPANT_RULE_Entity> SEV_PARTICIPANT_RULE_List { get; set; } = new List<SEV_PARTICIPANT_RULE_Entity>();
        public new SEV_PARTICIPANT_Ref Ref => (SEV_PARTICIPANT_Ref)base.Ref;
    }

    public class SEV_PARTICIPANT_Ref : EntityRef<SEV_PARTICIPANT_Entity>
    {
        public SEV_PARTICIPANT_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    public class SEV_CHANNEL_Entity : ClassifEntity
    {
        public new SEV_CHANNEL_Ref Ref => (SEV_CHANNEL_Ref)base.Ref;
    }

    public class SEV_CHANNEL_Ref : EntityRef<SEV_CHANNEL_Entity>
    {
        public SEV_CHANNEL_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    /// <summary>How a collision code is resolved (RESOLVE_TYPE 1..5) and why (REASON_NUM 1..5).</summary>
    public class SEV_COLLISION_Entity : EntityBase
    {
        [Key] public int CODE { get => Get<int>(); set => Set(value); }
        public string COLLISION_NAME { get => Get<string>(); set => Set(value); }
        public int RESOLVE_TYPE { get => Get<int>(); set => Set(value); }
        public int REASON_NUM { get => Get<int>(); set => Set(value); }
    }

    public class SEV_COLLISION_Ref : EntityRef<SEV_COLLISION_Entity>
    {
        public SEV_COLLISION_Ref(int code) : base(code) { }
    }

    /// <summary>A rule of a participant: which rule, for which participant.</summary>
    public class SEV_PARTICIPANT_RULE_Entity : EntityBase
    {
        [Key] public long ISN_PARTICIPANT { get => Get<long>(); set => Set(value); }
        [Key] public long ISN_RULE { get => Get<long>(); set => Set(value); }
        public SEV_RULE_Ref RULE_Ref => ISN_RULE == 0 ? null : new SEV_RULE_Ref(ISN_RULE);
    }

    /// <summary>An exchange rule: RULE_KIND says what it is for (1 sending a document, 5 sending a
    /// project, ...); it applies to the document group DUE_DOCGROUP and the groups under it, and,
    /// when DUE_DEP is set, to that department. SCRIPT_CONFIG and FILTER_CONFIG are XML.</summary>
    public class SEV_RULE_Entity : ClassifEntity
    {
        public int RULE_KIND { get => Get<int>(); set => Set(value); }
        public string DUE_DEP { get => Get<string>(); set => Set(value); }
        public string DUE_DOCGROUP { get => Get<string>(); set => Set(value); }
        public string SCRIPT_CONFIG { get => Get<string>(); set => Set(value); }
        public string FILTER_CONFIG { get => Get<string>(); set => Set(value); }
        public DOCGROUP_CL_Ref DOCGROUP_Ref => DUE_DOCGROUP == null ? null : new DOCGROUP_CL_Ref(DUE_DOCGROUP);
        public new SEV_RULE_Ref Ref => (SEV_RULE_Ref)base.Ref;
    }

    public class SEV_RULE_Ref : EntityRef<SEV_RULE_Entity>
    {
        public SEV_RULE_Ref(long isn) : base(isn) { }
        public long ISN_LCLASSIF => (long)this["ISN_LCLASSIF"];
    }

    /// <summary>A subscription of a participant to the events of a card or project (ISN_DOC of
    /// kind KIND_DOC); SUBSCRIPTIONS is a string of 0/1 flags by <see cref="SEV_SUBSCRIPTION"/>.</summary>
    public class SEV_SUBSCRIBE_Entity : EntityBase
    {
        [Key] public long ISN_SUBSCRIBE { get => Get<long>(); set => Set(value); }
        public long ISN_DOC { get => Get<long>(); set => Set(value); }
        public int KIND_DOC { get => Get<int>(); set => Set(value); }
        public string DUE_OWNER_ORGANIZ { get => Get<string>(); set => Set(value); }
        public long PARTICIPANT_ISN { get => Get<long>(); set => Set(value); }
        public string RETURN_ID { get => Get<string>(); set => Set(value); }
        public string EDMS_NAME { get => Get<string>(); set => Set(value); }
        public string EDMS_VERSION { get => Get<string>(); set => Set(value); }
        public string EDMS_UID { get => Get<string>(); set => Set(value); }
        public string DOC_UID { get => Get<string>(); set => Set(value); }
        public string DOC_VERSION_UID { get => Get<string>(); set => Set(value); }
        public string DOC_NUMBER { get => Get<string>(); set => Set(value); }
        public DateTime? DOC_DATE { get => Get<DateTime?>(); set => Set(value); }
        public string DOC_GROUP { get => Get<string>(); set => Set(value); }
        public string DOC_GROUP_UID { get => Get<string>(); set => Set(value); }
        public string VISA_SIGN_UIDS { get => Get<string>(); set => Set(value); }
        public string TASKS_UIDS { get => Get<string>(); set => Set(value); }
        public string HASH { get => Get<string>(); set => Set(value); }
        public string SUBSCRIPTIONS { get => Get<string>(); set => Set(value); }
    }

    public class SEV_SUBSCRIBE_Ref : EntityRef<SEV_SUBSCRIBE_Entity>
    {
        public SEV_SUBSCRIBE_Ref(long isn) : base(isn) { }
    }

    /// <summary>An event reported about a card or project (ISN_DOC).</summary>
    public class SEV_REPORT_Entity : EntityBase
    {
        [Key] public long ISN_SEV_REPORT { get => Get<long>(); set => Set(value); }
        public long ISN_DOC { get => Get<long>(); set => Set(value); }
        public long? ISN_RESOLUTION { get => Get<long?>(); set => Set(value); }
        public string RETURN_ID { get => Get<string>(); set => Set(value); }
        public long ISN_REPORT_EVENT { get => Get<long>(); set => Set(value); }
        public DateTime EVENT_DATE { get => Get<DateTime>(); set => Set(value); }
        public string INFO { get => Get<string>(); set => Set(value); }
        /// <summary>The organisation the event came from or went to.</summary>
        public string DUE_ORGANIZ { get => Get<string>(); set => Set(value); }
    }

    public class SEV_REPORT_Ref : EntityRef<SEV_REPORT_Entity>
    {
        public SEV_REPORT_Ref(long isn) : base(isn) { }
    }

    /// <summary>When a participant last got a department sync file.</summary>
    public class SEV_SYNC_REPORT_Entity : EntityBase
    {
        [Key] public long ISN_SEV_SYNC_REPORT { get => Get<long>(); set => Set(value); }
        public long ISN_PARTICIPANT { get => Get<long>(); set => Set(value); }
        public DateTime? FILE_SYNC_DATE { get => Get<DateTime?>(); set => Set(value); }
    }

    public class SEV_SYNC_REPORT_Ref : EntityRef<SEV_SYNC_REPORT_Entity>
    {
        public SEV_SYNC_REPORT_Ref(long isn) : base(isn) { }
    }

    /// <summary>A received mail message and its files (REF_FILE rows with ISN_REF_DOC = its ISN).</summary>
    public class BUF_MESSAGE_Entity : EntityBase
    {
        [Key] public long ISN_MESSAGE { get => Get<long>(); set => Set(value); }
        public int? TYPE_MESSAGE { get => Get<int?>(); set => Set(value); }
        public DateTime? RECEIVE_DATE { get => Get<DateTime?>(); set => Set(value); }
        [Child("ISN_REF_DOC")] public List<REF_FILE_Entity> REF_FILE_List { get; set; } = new List<REF_FILE_Entity>();
    }

    public class BUF_MESSAGE_Ref : EntityRef<BUF_MESSAGE_Entity>
    {
        public BUF_MESSAGE_Ref(long isn) : base(isn) { }
    }
}
