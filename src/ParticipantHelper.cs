/*
 * Finds SEV participant records through an organization's DUE value, reached either from an
 * organization reference or from an organization loaded by UID. Both lookups go through one
 * criterion search on DUE_ORGANIZ, which returns the single match, returns null when nothing
 * matches, and throws when several participants share the organization.
 */
using System.Collections.Generic;
using Briraria.Delo.Common;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.Sev.Service;

namespace Briraria.Delo.Sev
{
    public class ParticipantHelper
    {
        public static SEV_PARTICIPANT_Entity ParticipantByOrganiz(ORGANIZ_CL_Ref organizRef)
        {
            return Find(organizRef.DUE);
        }

        public static SEV_PARTICIPANT_Entity ParticipantByUID(string uid)
        {
            var organiz = AssociationHelper.Entity<ORGANIZ_CL_Entity>(uid, null, LoadOptions.Reload);
            // An unknown UID returns null here and never reaches the search.
            if (organiz == null) return null;
            return Find(organiz.DUE);
        }

        private static SEV_PARTICIPANT_Entity Find(string due_organiz)
        {
            var searchArgs = new SearchArguments();
            searchArgs.Criteria.Add("DUE_ORGANIZ", due_organiz);
            List<SEV_PARTICIPANT_Entity> list = EntityHelper.Search<SEV_PARTICIPANT_Entity>(searchArgs);
            // Exactly one match is returned. Two or more make the link ambiguous, so the method
            // throws rather than picking one.
            if (list.Count == 1) return list[0];
            if (list.Count > 0)
            {
                throw LogicTrace.Err("Несколько участников СЭВ связаны с организацией {0}", due_organiz);
            }
            return null;
        }

        public static IEnumerable<SEV_PARTICIPANT_Entity> Participants()
        {
            SearchArguments searchArgs = new SearchArguments();
            searchArgs.Criteria["DUE_ORGANIZ"] = "0.%";
            return Briraria.Delo.Common.EntityHelper.Search<SEV_PARTICIPANT_Entity>(searchArgs);
        }
    }
}
