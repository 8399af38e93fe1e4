// Stand-in for the host program's platform API: organisations, contacts, departments, users.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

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
        [Child("DUE_ORGANIZ", "DUE")] public List<CONTACT_Entity> CONTACT_List { get; set; } = new List<CONTACT_Entity>();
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

    public class USER_CL_Entity : ClassifEntity
    {
        public new USER_CL_Ref Ref => (USER_CL_Ref)base.Ref;
    }

    public class USER_CL_Ref : EntityRef<USER_CL_Entity>
    {
        public USER_CL_Ref(long isn) : base(isn) { }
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
