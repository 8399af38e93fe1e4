// Stand-in for the host program's platform API: the helpers around a card, a project and the
// resolutions of a card (the reading side).
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo96.Api;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>Works on one card (<see cref="DocRc"/>) for one user (<see cref="User"/>, the
    /// current user unless set).</summary>
    public partial class DOC_RC_Helper
    {
        Changes _changes;
        DOC_RCSaveContext _viewContext;
        USER_CL_Entity _user;
        ResolutionTreeHelper _tree;

        public DOC_RC_Helper() { }

        /// <summary>A helper of the given context for the given user (the current one when null).</summary>
        public DOC_RC_Helper(WorkContext context, USER_CL_Entity user) { _user = user; }

        public DOC_RC_Entity DocRc { get; set; }

        /// <summary>The unit of work the helper's changes go to.</summary>
        public Changes Changes { get => _changes ?? (_changes = new Changes()); set => _changes = value; }

        /// <summary>The card index and cabinet worked in; <see cref="DOC_RCSaveContext.Current"/> unless set.</summary>
        public DOC_RCSaveContext ViewContext { get => _viewContext ?? DOC_RCSaveContext.Current; set => _viewContext = value; }

        public USER_CL_Entity User { get => _user ?? UserContext.Current.USER_CL; set => _user = value; }

        /// <summary>The resolutions and items of the card.</summary>
        public ResolutionTreeHelper ResolutionTreeHelper => _tree ?? (_tree = new ResolutionTreeHelper(this));

        /// <summary>Whether the user may read the card.</summary>
        public bool CanView() => AccessRules.CanReadDocument(User, DocRc);

        /// <summary>Whether the user may read the file: the card and the file's own grade.</summary>
        public bool CanViewFile(REF_FILE_Ref fileRef) => Filter_UserCanReadFile(fileRef?.Entity, null);

        /// <summary>Whether the user (the helper's user when null) may read the file of this card.</summary>
        public bool Filter_UserCanReadFile(REF_FILE_Entity file, USER_CL_Entity user)
        {
            user = user ?? User;
            return AccessRules.CanReadDocument(user, DocRc) && AccessRules.CanReadFileGrade(user, file);
        }

        public RESOLUTION_Helper CreateResolutionHelper() => new RESOLUTION_Helper(this, null);

        public RESOLUTION_Helper CreateResolutionHelper(RESOLUTION_Entity res) => new RESOLUTION_Helper(this, res);
    }

    /// <summary>Works on one resolution (<see cref="Res"/>) of the card of <see cref="DocHelper"/>.</summary>
    public partial class RESOLUTION_Helper
    {
        internal RESOLUTION_Helper(DOC_RC_Helper docHelper, RESOLUTION_Entity res)
        {
            DocHelper = docHelper;
            Res = res;
        }

        public DOC_RC_Helper DocHelper { get; }

        public RESOLUTION_Entity Res { get; set; }

        /// <summary>Whether the card's user may read the resolution (see AccessRules).</summary>
        public bool CanView() => AccessRules.CanReadResolution(DocHelper.User, DocHelper.DocRc, Res);

        /// <summary>Whether the card's user may read a file of the resolution.</summary>
        public bool CanViewFile(REF_FILE_Ref fileRef) => CanView() && AccessRules.CanReadFileGrade(DocHelper.User, fileRef?.Entity);
    }

    /// <summary>Which resolutions of a card to take. The module asks with each kind for the whole
    /// tree of the card's resolutions and items, so every kind gives all of them.</summary>
    public enum ResolutionKind { ItemAll, Check, More, Concrete }

    /// <summary>Default and Unsigned: all resolutions, sent or drafts; UserGranted: those the
    /// user may read.</summary>
    public enum ResolutionFilter { Default, Unsigned, UserGranted }

    /// <summary>The tree of a card's resolutions (RESOLUTION.ISN_REF_DOC = the card), read from the
    /// store at each call.</summary>
    public class ResolutionTreeHelper
    {
        readonly DOC_RC_Helper _doc;

        internal ResolutionTreeHelper(DOC_RC_Helper doc) { _doc = doc; }

        /// <summary>The card's resolutions in tree order: each parent before its children,
        /// siblings by ISN. UserGranted keeps those <paramref name="user"/> (the helper's user when
        /// null) may read.</summary>
        public IEnumerable<RESOLUTION_Entity> GetItems(ResolutionKind kind, ResolutionFilter filter = ResolutionFilter.Default, USER_CL_Entity user = null)
        {
            if (_doc.DocRc == null) return new List<RESOLUTION_Entity>();
            var q = new Query<RESOLUTION_Entity>();
            q.SetCriterion(r => r.ISN_REF_DOC, _doc.DocRc.ISN_DOC);
            var all = q.Search();
            var isns = new HashSet<long>(all.Select(r => r.ISN_RESOLUTION));
            var byParent = all.ToLookup(r => r.ISN_PARENT_RESOLUTION.HasValue && isns.Contains(r.ISN_PARENT_RESOLUTION.Value) ? r.ISN_PARENT_RESOLUTION : null);
            var ordered = new List<RESOLUTION_Entity>();
            void Walk(long? parent)
            {
                foreach (var r in byParent[parent].OrderBy(r => r.ISN_RESOLUTION))
                {
                    ordered.Add(r);
                    Walk(r.ISN_RESOLUTION);
                }
            }
            Walk(null);
            if (filter == ResolutionFilter.UserGranted)
            {
                user = user ?? _doc.User;
                ordered = ordered.Where(r => AccessRules.CanReadResolution(user, _doc.DocRc, r)).ToList();
            }
            return ordered;
        }

        /// <summary>A resolution of the card, or null when the card has none such.</summary>
        public RESOLUTION_Entity GetResolution(RESOLUTION_Ref resRef)
        {
            var res = resRef?.Entity;
            return res != null && _doc.DocRc != null && res.ISN_REF_DOC == _doc.DocRc.ISN_DOC ? res : null;
        }

        /// <summary>Whether <paramref name="child"/> lies under <paramref name="ancestor"/> (not itself).</summary>
        public bool IsDescendant(RESOLUTION_Entity child, RESOLUTION_Entity ancestor)
        {
            if (child == null || ancestor == null) return false;
            var seen = new HashSet<long>();
            for (long? parent = child.ISN_PARENT_RESOLUTION; parent.HasValue && seen.Add(parent.Value);
                 parent = new RESOLUTION_Ref(parent.Value).Entity?.ISN_PARENT_RESOLUTION)
                if (parent.Value == ancestor.ISN_RESOLUTION) return true;
            return false;
        }
    }

    /// <summary>Works on one project (<see cref="PrjRc"/>) for one user (<see cref="User"/>, the
    /// current user unless set).</summary>
    public partial class PRJ_RC_Helper
    {
        Changes _changes;
        DOC_RCSaveContext _viewContext;
        USER_CL_Entity _user;

        public PRJ_RC_Helper() { }

        public PRJ_RC_Entity PrjRc { get; set; }

        public Changes Changes { get => _changes ?? (_changes = new Changes()); set => _changes = value; }

        public DOC_RCSaveContext ViewContext { get => _viewContext ?? DOC_RCSaveContext.Current; set => _viewContext = value; }

        public USER_CL_Entity User { get => _user ?? UserContext.Current.USER_CL; set => _user = value; }

        /// <summary>Whether the user may read the file: the project and the file's own grade.</summary>
        public bool CanViewFile(REF_FILE_Ref fileRef) =>
            AccessRules.CanReadProject(User, PrjRc) && AccessRules.CanReadFileGrade(User, fileRef?.Entity);

        /// <summary>A file may be deleted by who may read it, unless it is locked or kept from
        /// deletion.</summary>
        public bool CanDeleteFile(REF_FILE_Ref fileRef)
        {
            var file = fileRef?.Entity;
            return CanViewFile(fileRef) && file.LOCK_FLAG == 0 && file.DONTDEL_FLAG == 0;
        }

        /// <summary>The project's files (the project's own rows, so changes to them are saved with
        /// it); with <paramref name="readableOnly"/>, those the user may read.</summary>
        public IEnumerable<REF_FILE_Entity> GetFiles(bool readableOnly) =>
            readableOnly ? PrjRc.REF_FILE_List.Where(f => AccessRules.CanReadProject(User, PrjRc) && AccessRules.CanReadFileGrade(User, f)).ToList()
                         : PrjRc.REF_FILE_List;
    }

    public static class USER_LISTS_Helper
    {
        /// <summary>The USER_LISTS.CLASSIF_ID of a classifier: its table name.</summary>
        public static string ClassifId(string classifName) =>
            typeof(USER_LISTS_Helper).Assembly.GetType("Briraria.Delo96.Api.Entities." + classifName + "_Entity") != null
                ? classifName
                : throw new System.ArgumentException("no classifier " + classifName);
    }
}
