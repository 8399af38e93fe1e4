// Stand-in for the host program's platform API: the system parameters and the user's context.
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities
{
    /// <summary>The one row of system parameters; OPTIONS lists the options on, by comma.</summary>
    public class SYS_PARMS_Entity : EntityBase
    {
        [Key] public long ISN_SYS_PARMS { get => Get<long>(); set => Set(value); }
        public long SEV_ISN_DELIVERY { get => Get<long>(); set => Set(value); }
        public string PrjStageVisaProtected { get => Get<string>(); set => Set(value); }
        public string PrjStageSignProtected { get => Get<string>(); set => Set(value); }
        public string OPTIONS { get => Get<string>(); set => Set(value); }

        public SYS_PARMS_Entity SystemParms => this;

        public bool IsOptionAvailable(string option) => (OPTIONS ?? "").Split(',').Select(o => o.Trim()).Contains(option);
    }
}

namespace Briraria.Delo.Common
{
    using Briraria.Delo96.Api.Entities;

    public class SysContext
    {
        public static SysContext Current { get; } = new SysContext();

        public SYS_PARMS_Entity SYS_PARMS => EntityHelper.Search<SYS_PARMS_Entity>(new SearchArguments()).FirstOrDefault() ?? new SYS_PARMS_Entity();
    }

    public class UserContext
    {
        public static UserContext Current { get; } = new UserContext();

        /// <summary>Read from the store at each call, so it is never stale.</summary>
        public USER_CL_Entity USER_CL => new USER_CL_Ref(Store.Current.UserIsn).Entity;

        public void ReLoad() { }
    }
}
