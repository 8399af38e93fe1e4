// Stand-in for the host program's platform API: the classifier look-ups of registration (plan
// dates, default values of additional fields, user lists, rubric fields).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    public static partial class ClassifHelper
    {
        /// <summary>The plan date the organisation sets: the date plus its PLAN_TERM days, or null.</summary>
        public static DateTime? GetDateFromOrganiz(this string orgDue, DateTime date)
        {
            var term = orgDue == null ? null : new ORGANIZ_CL_Ref(orgDue).Entity?.PLAN_TERM;
            return term == null ? null : date.Date.AddDays(term.Value);
        }

        /// <summary>The plan date the document group sets: the date plus its PLAN_TERM days, or null.</summary>
        public static DateTime? GetDateFromDocgroup(this string groupDue, DateTime date)
        {
            var term = groupDue == null ? null : new DOCGROUP_CL_Ref(groupDue).Entity?.PLAN_TERM;
            return term == null ? null : date.Date.AddDays(term.Value);
        }

        /// <summary>A default value (text) as a value of the field type: flag an int, date a
        /// DateTime, decimal a decimal, text itself.</summary>
        public static object ConvertArDefValue(this string value, string arType)
        {
            switch ((arType ?? "").ToLowerInvariant())
            {
                case "flag": return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                case "date": return DateTime.Parse(value, CultureInfo.InvariantCulture);
                case "decimal": return decimal.Parse(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        /// <summary>The additional fields of the group that belong to its rubrics (AR_DESCRIPT
        /// rows of the group whose RUBRIC_FLAG is 1).</summary>
        public static IEnumerable<AR_DESCRIPT_Entity> GetRubricARDescriptList(DOCGROUP_CL_Entity docGroup) =>
            GetARDescriptList(docGroup).Where(d => d.RUBRIC_FLAG == 1).ToList();

        /// <summary>The rows of a user list as references: the classifier rows whose ISN_NODE
        /// the list items name, in item WEIGHT order when <paramref name="ordered"/> (else item
        /// order); only persons (IS_NODE 1) with <paramref name="showLeafsOnly"/>; deleted rows left out.</summary>
        public static List<TRef> GetClassifRefsFromUserList<TRef>(USER_LISTS_Ref listRef, bool ordered, bool showLeafsOnly = false) where TRef : EntityBaseRef
        {
            var list = listRef?.Entity;
            if (list == null) return new List<TRef>();
            Type entityType = typeof(TRef).BaseType.GetGenericArguments()[0];
            var rows = Store.Current.All(entityType).OfType<ClassifTree>().ToList();
            IEnumerable<LISTITEM_Entity> items = list.LIST_ITEMS_List;
            if (ordered) items = items.OrderBy(i => i.WEIGHT);
            return items.Select(i => rows.FirstOrDefault(r => r.ISN_NODE == i.REF_ISN))
                .Where(r => r != null && r.DELETED != 1 && (!showLeafsOnly || r.IS_NODE == 1))
                .Select(r => (TRef)r.Ref).ToList();
        }
    }
}
