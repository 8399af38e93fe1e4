// Stand-in for the host program's platform API: the department tree and its links to
// organisations, and the classifier look-ups of the exchange.
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>A department with DUE_LINK_ORGANIZ set is a branch: it stands for that organisation
    /// in the exchange. Deleted departments link nothing.</summary>
    public static partial class ClassifHelper
    {
        /// <summary>The branch that stands for the organisation, or null.</summary>
        public static DEPARTMENT_Entity GetDepartmentLinkFromOrganization(this string orgDue)
        {
            if (string.IsNullOrEmpty(orgDue)) return null;
            var q = new Query<DEPARTMENT_Entity>();
            q.SetCriterion(d => d.DUE_LINK_ORGANIZ, orgDue);
            q.SA.OrderBy = "DUE ASC";
            return q.Search().FirstOrDefault(d => d.DELETED != 1);
        }

        /// <summary>The department itself or its nearest ancestor that is a branch, or null.</summary>
        public static DEPARTMENT_Entity GetDepartmentLinkFromDepartment(string depDue)
        {
            for (string due = depDue; !string.IsNullOrEmpty(due); due = ClassifTree.ParentDue(due))
            {
                var dep = new DEPARTMENT_Ref(due).Entity;
                if (dep != null && dep.DELETED != 1 && !string.IsNullOrEmpty(dep.DUE_LINK_ORGANIZ)) return dep;
            }
            return null;
        }

        /// <summary>The organisation the department's branch stands for, or null.</summary>
        public static ORGANIZ_CL_Ref GetOrganizationLinkFromDepartment(string depDue) =>
            GetDepartmentLinkFromDepartment(depDue)?.LINK_ORGANIZ_Ref;

        /// <summary>Every branch, in tree order.</summary>
        public static List<DEPARTMENT_Entity> GetLinkedDepartmentList() =>
            EntityHelper.Search<DEPARTMENT_Entity>(new SearchArguments { OrderBy = "DUE ASC" })
                .Where(d => d.DELETED != 1 && !string.IsNullOrEmpty(d.DUE_LINK_ORGANIZ)).ToList();

        /// <summary>The additional fields of the group's cards (its AR_DOCGROUP rows), in row order.</summary>
        public static List<AR_DESCRIPT_Entity> GetARDescriptList(this DOCGROUP_CL_Entity docGroup) =>
            docGroup == null ? new List<AR_DESCRIPT_Entity>()
                : docGroup.AR_DOCGROUP_List.Select(a => a.AR_DESCRIPT_Ref.Entity).Where(d => d != null).ToList();

        public static List<AR_DESCRIPT_Entity> GetARDescriptList(this DOCGROUP_CL_Ref docGroupRef) =>
            GetARDescriptList(docGroupRef?.Entity);

        /// <summary>The DEPARTMENT row that stands for a contact of an outside organisation (a
        /// person row under "C.", never under the own "0." tree), created and saved at once when
        /// there is none yet; null for a missing contact.</summary>
        public static DEPARTMENT_Ref Contact2Department(this CONTACT_Ref contactRef)
        {
            var contact = contactRef?.Entity;
            if (contact == null) return null;
            var q = new Query<DEPARTMENT_Entity>();
            q.SetCriterion(d => d.ISN_CONTACT, contact.ISN_CONTACT);
            var existing = q.Search().FirstOrDefault();
            if (existing != null) return existing.Ref;

            long isn = Store.Current.NextIsn();
            var dep = new DEPARTMENT_Entity
            {
                DUE = "C." + isn + ".",
                ISN_NODE = isn,
                IS_NODE = 1,
                CLASSIF_NAME = string.IsNullOrEmpty(contact.SURNAME) ? contact.ORGANIZ_CL_Ref?.Entity?.CLASSIF_NAME : contact.SURNAME,
                SURNAME = contact.SURNAME,
                DUTY = contact.DUTY,
                E_MAIL = contact.E_MAIL,
                ISN_CONTACT = contact.ISN_CONTACT,
                DUE_ORGANIZ = contact.DUE_ORGANIZ,
            };
            var changes = new Changes();
            changes.Put(dep);
            changes.Save();
            return dep.Ref;
        }
    }
}
