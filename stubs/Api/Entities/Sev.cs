// Stand-in for the host program's platform API: the exchange's own tables.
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
}
