// Stand-in for the host program's platform API: document cards, projects and their rows.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briraria.Delo96.Api.Entities
{
    public class DOC_RC_Entity : EntityBase
    {
        [Key] public long ISN_DOC { get => Get<long>(); set => Set(value); }
        public string FREE_NUM { get => Get<string>(); set => Set(value); }
        public DateTime DOC_DATE { get => Get<DateTime>(); set => Set(value); }
        public DateTime INS_DATE { get => Get<DateTime>(); set => Set(value); }
        public int? CITO { get => Get<int?>(); set => Set(value); }
        public new DOC_RC_Ref Ref => (DOC_RC_Ref)base.Ref;
    }

    public class DOC_RC_Ref : EntityRef<DOC_RC_Entity>
    {
        public DOC_RC_Ref(long isn) : base(isn) { }
        public long ISN_DOC => (long)this["ISN_DOC"];
    }

    public class PRJ_RC_Entity : EntityBase
    {
        [Key] public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public string FREE_NUM { get => Get<string>(); set => Set(value); }
        public DateTime INS_DATE { get => Get<DateTime>(); set => Set(value); }
        public new PRJ_RC_Ref Ref => (PRJ_RC_Ref)base.Ref;
    }

    public class PRJ_RC_Ref : EntityRef<PRJ_RC_Entity>
    {
        public PRJ_RC_Ref(long isn) : base(isn) { }
        public long ISN_PRJ => (long)this["ISN_PRJ"];
    }

    public class REF_FILE_Entity : EntityBase
    {
        [Key] public long ISN_REF_FILE { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public string NAME { get => Get<string>(); set => Set(value); }
        public new REF_FILE_Ref Ref => (REF_FILE_Ref)base.Ref;
    }

    public class REF_FILE_Ref : EntityRef<REF_FILE_Entity>
    {
        public REF_FILE_Ref(long isn) : base(isn) { }
        public long ISN_REF_FILE => (long)this["ISN_REF_FILE"];
    }

    public class RESOLUTION_Entity : EntityBase
    {
        [Key] public long ISN_RESOLUTION { get => Get<long>(); set => Set(value); }
        public long ISN_REF_DOC { get => Get<long>(); set => Set(value); }
        public new RESOLUTION_Ref Ref => (RESOLUTION_Ref)base.Ref;
    }

    public class RESOLUTION_Ref : EntityRef<RESOLUTION_Entity>
    {
        public RESOLUTION_Ref(long isn) : base(isn) { }
        public long ISN_RESOLUTION => (long)this["ISN_RESOLUTION"];
    }

    public class PRJ_VISA_SIGN_Entity : EntityBase
    {
        [Key] public long ISN_PRJ_VISA_SIGN { get => Get<long>(); set => Set(value); }
        public long ISN_PRJ { get => Get<long>(); set => Set(value); }
        public new PRJ_VISA_SIGN_Ref Ref => (PRJ_VISA_SIGN_Ref)base.Ref;
    }

    public class PRJ_VISA_SIGN_Ref : EntityRef<PRJ_VISA_SIGN_Entity>
    {
        public PRJ_VISA_SIGN_Ref(long isn) : base(isn) { }
    }
}
