// Stand-in for the host program's platform API: who may read what, answered from the user's row.
using System.Linq;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>The read rules, all taken from the data (see <see cref="USER_CL_Entity"/>):
    /// <list type="bullet">
    /// <item>a card, project or file of a confidential access grade (SECURITY_CL.CONFIDENTIONAL 1)
    /// is read only by users cleared for that grade (USER_CL.SECURLEVELS); other grades, and rows
    /// without a grade, are open;</item>
    /// <item>a project is also read by its own executors and visa/sign persons (USER_CL.DUE_DEP);</item>
    /// <item>a file is read only by those who read its card, project or resolution;</item>
    /// <item>a confidential resolution (CONFIDENTIONAL 1) is read only by its author, controller and
    /// executors (USER_CL.DUE_DEP), and by them only when they may read the card.</item>
    /// </list>
    /// Without a user nothing is readable.</summary>
    internal static class AccessRules
    {
        internal static bool CanReadDocument(USER_CL_Entity user, DOC_RC_Entity doc) =>
            user != null && doc != null && user.IsClearedFor(doc.SECURLEVEL);

        internal static bool CanReadProject(USER_CL_Entity user, PRJ_RC_Entity prj)
        {
            if (user == null || prj == null) return false;
            if (user.IsClearedFor(prj.SECURLEVEL)) return true;
            string person = user.DUE_DEP;
            return !string.IsNullOrEmpty(person)
                && (prj.PRJ_EXEC_List.Any(e => e.DUE_PERSON == person) || prj.PRJ_VISA_SIGN_List.Any(vs => vs.DUE_PERSON == person));
        }

        internal static bool CanReadResolution(USER_CL_Entity user, DOC_RC_Entity doc, RESOLUTION_Entity res)
        {
            if (res == null || !CanReadDocument(user, doc)) return false;
            if (res.CONFIDENTIONAL != 1) return true;
            string person = user.DUE_DEP;
            return !string.IsNullOrEmpty(person)
                && (res.DUE == person || res.DUE_CONTROLLER == person || res.REPLY_List.Any(r => r.DUE == person));
        }

        /// <summary>The file's own grade; the caller has checked its owner.</summary>
        internal static bool CanReadFileGrade(USER_CL_Entity user, REF_FILE_Entity file) =>
            user != null && file != null && user.IsClearedFor(file.SECURLEVEL);
    }
}
