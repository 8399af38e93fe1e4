// Stand-in for the host program's platform API: a user's rights on a project.
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo96.Api.Security
{
    public class PRJ_RC_Security
    {
        readonly PRJ_RC_Entity _prj;
        readonly USER_CL_Entity _user;

        public PRJ_RC_Security(PRJ_RC_Entity prj, USER_CL_Entity user)
        {
            _prj = prj;
            _user = user;
        }

        /// <summary>Whether the user may read the project: cleared for its access grade, or one of
        /// its executors or visa/sign persons (see AccessRules).</summary>
        public bool CanRead() => AccessRules.CanReadProject(_user, _prj);
    }
}
