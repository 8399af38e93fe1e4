// Stand-in for the host program's platform API: the helpers around a card, a project and the
// resolutions of a card (the creating side).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>Which mandatory rules a card is checked against (see <see cref="MandatoryRules"/>).</summary>
    public enum DocMandatoryRules { Default = 0 }

    /// <summary>Which mandatory rules a project is checked against; NoRules checks none.</summary>
    public enum PrjMandatoryRules { Default = 0, NoRules = 1 }

    /// <summary>A helper that adds signatures to the files it appended.</summary>
    public interface IFileHelper
    {
        REF_FILE_EDS_Entity Append_REF_FILE_EDS(REF_FILE_Ref file);
    }

    public static class REF_FILE_EDS_Helper
    {
        public const int CERTIFICATE_OWNER_MAX_LENGTH = 2000;
    }

    /// <summary>The rules shared by the card and project helpers. Every new row gets its key from
    /// the store's one sequence at once (a temporary key would be swapped for such a key at the
    /// save, so callers see the same), so callers can read and link it before the save.</summary>
    internal static class MandatoryRules
    {
        internal static long NewIsn() => Store.Current.NextIsn();

        /// <summary>The card's own author rows by kind: an incoming card needs a correspondent, a
        /// letter a citizen (unless anonymous), an outgoing card a signer.</summary>
        internal static bool Validate(DOC_RC_Entity doc, List<string> absent)
        {
            int before = absent.Count;
            if (doc.DOC_DATE == default) absent.Add("Дата регистрации");
            if (doc.KIND_DOC == KIND_DOC.INCOMING && doc.REF_CORRESP_List.Count == 0) absent.Add("Корреспондент");
            if (doc.KIND_DOC == KIND_DOC.LETTER && doc.ANONIM != 1 && doc.REF_LETTER_List.Count == 0) absent.Add("Автор");
            if (doc.KIND_DOC == KIND_DOC.OUTGOING && doc.DOC_SIGN_List.Count == 0) absent.Add("Подписал");
            return absent.Count == before;
        }

        /// <summary>A project needs its date and at least one executor.</summary>
        internal static bool Validate(PRJ_RC_Entity prj, List<string> absent)
        {
            int before = absent.Count;
            if (prj.PRJ_DATE == default) absent.Add("Дата проекта");
            if (prj.PRJ_EXEC_List.Count == 0) absent.Add("Исполнитель");
            return absent.Count == before;
        }

        /// <summary>The group's default values of the additional fields, where the row has none.</summary>
        internal static void ApplyArDefaults(string dueDocGroup, EntityBase arRow)
        {
            var group = dueDocGroup == null ? null : new DOCGROUP_CL_Ref(dueDocGroup).Entity;
            if (group == null || arRow == null) return;
            foreach (var ar in group.AR_DOCGROUP_List.Where(a => !string.IsNullOrEmpty(a.DEF_VALUE)))
            {
                var descr = ar.AR_DESCRIPT_Ref.Entity;
                if (descr == null) continue;
                string column = descr.API_NAME.ToUpperInvariant();
                if (arRow[column] == null) arRow.SetVal(column, ar.DEF_VALUE.ConvertArDefValue(descr.AR_TYPE));
            }
        }

        /// <summary>A new file's flags follow the user's parameters, its grade the owner's.</summary>
        internal static void ApplyFileDefaults(REF_FILE_Entity file, long? ownerSecurlevel, USER_CL_Entity user)
        {
            if (file.SECURLEVEL == null) file.SECURLEVEL = ownerSecurlevel;
            if (user?.Parms.FileDontDel == true) file.DONTDEL_FLAG = 1;
            if (user?.Parms.FileLock == true) file.LOCK_FLAG = 1;
        }

        /// <summary>The order number of a free number: its first run of digits, 0 when none.</summary>
        internal static int OrderNum(string freeNum)
        {
            var match = Regex.Match(freeNum ?? "", @"\d+");
            return match.Success && int.TryParse(match.Value, out int number) ? number : 0;
        }

        /// <summary>A new file row named by the file name of <paramref name="name"/>; its description is
        /// that name without the extension (callers set their own description after).</summary>
        internal static REF_FILE_Entity NewFile(long owner, string name, string category, List<REF_FILE_Entity> list)
        {
            var file = new REF_FILE_Entity
            {
                ISN_REF_FILE = NewIsn(),
                ISN_REF_DOC = owner,
                NAME = Path.GetFileName(name),
                DESCRIPTION = Path.GetFileNameWithoutExtension(name),
                CATEGORY = category,
                ORDERNUM = EntityUpdateHelper.GetOrdernum(list, f => f.ORDERNUM),
            };
            list.Add(file);
            return file;
        }

        internal static REF_FILE_EDS_Entity NewEds(REF_FILE_Ref fileRef, IEnumerable<REF_FILE_Entity> files)
        {
            var file = files.FirstOrDefault(f => f.ISN_REF_FILE == fileRef.ISN_REF_FILE)
                ?? throw new InvalidOperationException("no file " + fileRef.ISN_REF_FILE + " in the helper's rows");
            var eds = new REF_FILE_EDS_Entity { ISN_REF_FILE_EDS = NewIsn(), ISN_REF_FILE = file.ISN_REF_FILE, ISN_USER = Store.Current.UserIsn };
            file.REF_FILE_EDS_List.Add(eds);
            file.EDS_CNT = file.REF_FILE_EDS_List.Count;
            return eds;
        }

        internal static DOCGROUP_CL_Entity Group(DOCGROUP_CL_Ref groupRef) =>
            groupRef?.Entity ?? throw LogicTrace.Err("Не найдена группа документов {0}", groupRef?.DUE);
    }

    public partial class DOC_RC_Helper : IFileHelper
    {
        public const int SEND_PERSON_MAX_LENGTH = 255;

        /// <summary>A helper of the request: its unit of work, user and card index.</summary>
        public DOC_RC_Helper(RequestContextBase context)
        {
            Changes = context.Changes;
            _user = context.User();
            _viewContext = context.ViewContext();
        }

        public bool UseTempIsn { get; set; }

        /// <summary>A new card of the group (KIND_DOC its RC_TYPE) with its key and one row of
        /// additional fields, put into <see cref="Changes"/>; it becomes <see cref="DocRc"/>.</summary>
        public DOC_RC_Entity Create(DOCGROUP_CL_Ref groupRef)
        {
            var group = MandatoryRules.Group(groupRef);
            long isn = MandatoryRules.NewIsn();
            DocRc = new DOC_RC_Entity { ISN_DOC = isn, DUE_DOCGROUP = group.DUE, KIND_DOC = (KIND_DOC)(group.RC_TYPE ?? 0) };
            DocRc.AR_RC_VALUE_List.Add(new AR_RC_VALUE_Entity { ISN_DOC = isn });
            Changes.Put(DocRc);
            return DocRc;
        }

        /// <summary>Whether the user may register cards of the group in the card index worked
        /// in: the user's REG_DOCGROUPS names the group or a group above it.</summary>
        public bool CanRegister(DOCGROUP_CL_Ref groupRef) =>
            !string.IsNullOrEmpty(ViewContext.CURRENT_CARD) && User != null && groupRef != null
            && USER_CL_Entity.Items(User.REG_DOCGROUPS).Any(due => groupRef.DUE.StartsWith(due, StringComparison.Ordinal));

        T Row<T>(List<T> list, T row) where T : EntityBase
        {
            row["ISN_REF_DOC"] = DocRc.ISN_DOC;
            list.Add(row);
            return row;
        }

        /// <summary>A correspondent: the contact and its organisation (none for a missing contact).</summary>
        public REF_CORRESP_Entity Append_REF_CORRESP(CONTACT_Ref contactRef, int kind)
        {
            var contact = contactRef?.Entity;
            return Row(DocRc.REF_CORRESP_List, new REF_CORRESP_Entity
            {
                ISN_REF_CORRESP = MandatoryRules.NewIsn(), CORRESP_KIND = kind, ISN_CONTACT = contact?.ISN_CONTACT,
                DUE_ORGANIZ = contact?.DUE_ORGANIZ, ORDERNUM = EntityUpdateHelper.GetOrdernum(DocRc.REF_CORRESP_List, c => c.ORDERNUM),
            });
        }

        public REF_SEND_Entity Append_REF_SEND(DEPARTMENT_Ref depRef) =>
            Row(DocRc.REF_SEND_List, new REF_SEND_Entity { ISN_REF_SEND = MandatoryRules.NewIsn(), DUE_DEP = depRef.DUE, ISN_REESTR = 0 });

        public REF_SEND_Entity Append_REF_SEND(CONTACT_Ref contactRef)
        {
            var contact = contactRef.Entity;
            return Row(DocRc.REF_SEND_List, new REF_SEND_Entity { ISN_REF_SEND = MandatoryRules.NewIsn(), ISN_CONTACT = contact?.ISN_CONTACT, DUE_ORGANIZ = contact?.DUE_ORGANIZ, ISN_REESTR = 0 });
        }

        public REF_SEND_Entity Append_REF_SEND(CITIZEN_Ref citizenRef) =>
            Row(DocRc.REF_SEND_List, new REF_SEND_Entity { ISN_REF_SEND = MandatoryRules.NewIsn(), ISN_CITIZEN = citizenRef.ISN_CITIZEN, ISN_REESTR = 0 });

        public DOC_WHO_Entity Append_DOC_WHO(DEPARTMENT_Ref depRef) =>
            Row(DocRc.DOC_WHO_List, new DOC_WHO_Entity { ISN_DOC_WHO = MandatoryRules.NewIsn(), DUE_PERSON = depRef.DUE });

        public DOC_EXE_Entity Append_DOC_EXE(DEPARTMENT_Ref depRef) =>
            Row(DocRc.DOC_EXE_List, new DOC_EXE_Entity { ISN_DOC_EXE = MandatoryRules.NewIsn(), DUE_PERSON = depRef.DUE });

        public DOC_SIGN_Entity Append_DOC_SIGN(DEPARTMENT_Ref depRef) =>
            Row(DocRc.DOC_SIGN_List, new DOC_SIGN_Entity { ISN_DOC_SIGN = MandatoryRules.NewIsn(), DUE_PERSON = depRef.DUE });

        public REF_VISA_Entity Append_REF_VISA(DEPARTMENT_Ref depRef) =>
            Row(DocRc.REF_VISA_List, new REF_VISA_Entity { ISN_REF_VISA = MandatoryRules.NewIsn(), DUE_PERSON = depRef.DUE });

        public REF_SOISP_Entity Append_REF_SOISP(CONTACT_Ref contactRef)
        {
            var contact = contactRef.Entity;
            return Row(DocRc.REF_SOISP_List, new REF_SOISP_Entity { ISN_REF_SOISP = MandatoryRules.NewIsn(), ISN_CONTACT = contact?.ISN_CONTACT, DUE_ORGANIZ = contact?.DUE_ORGANIZ });
        }

        public REF_LETTER_Entity Append_REF_LETTER(CITIZEN_Ref citizenRef) =>
            Row(DocRc.REF_LETTER_List, new REF_LETTER_Entity { ISN_REF_LETTER = MandatoryRules.NewIsn(), ISN_CITIZEN = citizenRef.ISN_CITIZEN });

        public REF_RUBRIC_Entity Append_REF_RUBRIC(RUBRIC_CL_Ref rubricRef)
        {
            var rubric = Row(DocRc.REF_RUBRIC_List, new REF_RUBRIC_Entity
            {
                ISN_REF_RUBRIC = MandatoryRules.NewIsn(), KIND_DOC = DocRc.KIND_DOC, DUE_RUBRIC = rubricRef.DUE,
                ORDERNUM = EntityUpdateHelper.GetOrdernum(DocRc.REF_RUBRIC_List, r => r.ORDERNUM),
            });
            rubric.AR_RUBRIC_VALUE_List.Add(new AR_RUBRIC_VALUE_Entity { ISN_REF_RUBRIC = rubric.ISN_REF_RUBRIC });
            return rubric;
        }

        /// <summary>A link of the card to a card or project (none when the target is null).</summary>
        public REF_LINK_Entity Append_REF_LINK(LINK_CL_Ref linkRef, EntityBaseRef target) =>
            Row(DocRc.REF_LINK_List, LinkRow(linkRef, target));

        internal static REF_LINK_Entity LinkRow(LINK_CL_Ref linkRef, EntityBaseRef target)
        {
            var link = new REF_LINK_Entity { ISN_REF_LINK = MandatoryRules.NewIsn(), ISN_CLLINK = linkRef?.ISN_LCLASSIF ?? 0, INS_DATE = DateTime.Now };
            switch (target)
            {
                case DOC_RC_Ref d:
                    var doc = d.Entity;
                    link.ISN_LINKED_DOC = d.ISN_DOC;
                    link.KIND_LINKED_DOC = doc?.KIND_DOC;
                    link.LINKED_NUM = doc?.FREE_NUM;
                    break;
                case PRJ_RC_Ref p:
                    link.ISN_LINKED_DOC = p.ISN_PRJ;
                    link.KIND_LINKED_DOC = KIND_DOC.PROJECT;
                    link.LINKED_NUM = p.Entity?.FREE_NUM;
                    break;
            }
            return link;
        }

        public REF_FILE_Entity Append_REF_FILE(string name, string category = null) =>
            MandatoryRules.NewFile(DocRc.ISN_DOC, name, category, DocRc.REF_FILE_List);

        public REF_FILE_EDS_Entity Append_REF_FILE_EDS(REF_FILE_Ref file) => MandatoryRules.NewEds(file, DocRc.REF_FILE_List);

        /// <summary>The group's defaults of the additional fields.</summary>
        public void ApplyDefaultRules() => MandatoryRules.ApplyArDefaults(DocRc.DUE_DOCGROUP, DocRc.AR_RC_VALUE_List.FirstOrDefault());

        public void ApplyDefaultRefFileRules(REF_FILE_Entity file) => MandatoryRules.ApplyFileDefaults(file, DocRc.SECURLEVEL, User);

        /// <summary>True when the card has every mandatory value; the names of those missing are
        /// added to <paramref name="absent"/>.</summary>
        public bool ValidateMandatoryRules(DocMandatoryRules rules, List<string> absent) => MandatoryRules.Validate(DocRc, absent);

        public int CalcOrderNum(string freeNum) => MandatoryRules.OrderNum(freeNum);

        /// <summary>No other saved card of the group has the same number in the same year.</summary>
        public bool IsFreeNumUnique()
        {
            var q = new Query<DOC_RC_Entity>();
            q.SetCriterion(d => d.DUE_DOCGROUP, DocRc.DUE_DOCGROUP);
            q.SetCriterion(d => d.FREE_NUM, DocRc.FREE_NUM);
            return !q.Search().Any(d => d.ISN_DOC != DocRc.ISN_DOC && d.DOC_DATE.Year == DocRc.DOC_DATE.Year);
        }
    }

    public partial class RESOLUTION_Helper : IFileHelper
    {
        /// <summary>A new resolution (kind 1) or item (2) of the card under the parent, put into
        /// the card helper's changes; it becomes <see cref="Res"/>.</summary>
        public RESOLUTION_Entity Create(int kind, RESOLUTION_Ref parent)
        {
            Res = new RESOLUTION_Entity
            {
                ISN_RESOLUTION = MandatoryRules.NewIsn(), ISN_REF_DOC = DocHelper.DocRc.ISN_DOC,
                ISN_PARENT_RESOLUTION = parent?.ISN_RESOLUTION, KIND_RESOLUTION = kind,
            };
            DocHelper.Changes.Put(Res);
            return Res;
        }

        public REPLY_Entity Append_REPLY_Department(DEPARTMENT_Ref depRef)
        {
            var reply = new REPLY_Entity { ISN_REPLY = MandatoryRules.NewIsn(), ISN_RESOLUTION = Res.ISN_RESOLUTION, DUE = depRef.DUE };
            Res.REPLY_List.Add(reply);
            return reply;
        }

        /// <summary>An executor from another organisation, as the department row of the contact.</summary>
        public REPLY_Entity Append_REPLY_Contact(CONTACT_Ref contactRef) => Append_REPLY_Department(contactRef.Contact2Department());

        public REF_FILE_Entity Append_REF_FILE(string name, string category = null) =>
            MandatoryRules.NewFile(Res.ISN_RESOLUTION, name, category, Res.REF_FILE_List);

        public REF_FILE_EDS_Entity Append_REF_FILE_EDS(REF_FILE_Ref file) => MandatoryRules.NewEds(file, Res.REF_FILE_List);
    }

    public partial class PRJ_RC_Helper : IFileHelper
    {
        public const int SEND_PERSON_MAX_LENGTH = 255;

        public PRJ_RC_Helper(RequestContextBase context)
        {
            Changes = context.Changes;
            _user = context.User();
            _viewContext = context.ViewContext();
        }

        public bool UseTempIsn { get; set; }

        /// <summary>A new project of the group: its own batch, version 1, current, stage 1, one
        /// row of additional fields; put into <see cref="Changes"/>, it becomes <see cref="PrjRc"/>.
        /// Saving a current version makes the batch's other versions not current.</summary>
        public PRJ_RC_Entity Create(DOCGROUP_CL_Ref groupRef)
        {
            var group = MandatoryRules.Group(groupRef);
            long isn = MandatoryRules.NewIsn();
            PrjRc = new PRJ_RC_Entity { ISN_PRJ = isn, ISN_PRJ_BATCH = isn, PRJ_VERSION = 1, CURRENT_FLAG = 1, PRJ_STAGE = 1, DUE_DOCGROUP = group.DUE };
            PrjRc.AR_PRJ_VALUE_List.Add(new AR_PRJ_VALUE_Entity { ISN_PRJ = isn });
            Changes.Put(PrjRc);
            return PrjRc;
        }

        T Row<T>(List<T> list, T row) where T : EntityBase
        {
            row["ISN_PRJ"] = PrjRc.ISN_PRJ;
            list.Add(row);
            return row;
        }

        public PRJ_EXEC_Entity Append_PRJ_EXEC(DEPARTMENT_Ref depRef) =>
            Row(PrjRc.PRJ_EXEC_List, new PRJ_EXEC_Entity { ISN_PRJ_EXEC = MandatoryRules.NewIsn(), DUE_PERSON = depRef.DUE });

        public PRJ_REF_RUBRIC_Entity Append_PRJ_REF_RUBRIC(RUBRIC_CL_Ref rubricRef) =>
            Row(PrjRc.PRJ_REF_RUBRIC_List, new PRJ_REF_RUBRIC_Entity { ISN_PRJ_REF_RUBRIC = MandatoryRules.NewIsn(), DUE_RUBRIC = rubricRef.DUE });

        public PRJ_REF_SEND_Entity Append_PRJ_REF_SEND(DEPARTMENT_Ref depRef) =>
            Row(PrjRc.PRJ_REF_SEND_List, new PRJ_REF_SEND_Entity { ISN_PRJ_REF_SEND = MandatoryRules.NewIsn(), DUE_DEP = depRef.DUE });

        public PRJ_REF_SEND_Entity Append_PRJ_REF_SEND(CONTACT_Ref contactRef)
        {
            var contact = contactRef.Entity;
            return Row(PrjRc.PRJ_REF_SEND_List, new PRJ_REF_SEND_Entity { ISN_PRJ_REF_SEND = MandatoryRules.NewIsn(), ISN_CONTACT = contact?.ISN_CONTACT, DUE_ORGANIZ = contact?.DUE_ORGANIZ });
        }

        public PRJ_REF_SEND_Entity Append_PRJ_REF_SEND(CITIZEN_Ref citizenRef) =>
            Row(PrjRc.PRJ_REF_SEND_List, new PRJ_REF_SEND_Entity { ISN_PRJ_REF_SEND = MandatoryRules.NewIsn(), ISN_CITIZEN = citizenRef.ISN_CITIZEN });

        /// <summary>A visa (kind 2) or signature (kind 1) of the person, under the parent person.</summary>
        public PRJ_VISA_SIGN_Entity Append_PRJ_VISA_SIGN(DEPARTMENT_Ref person, DEPARTMENT_Ref parent, int kind) =>
            Row(PrjRc.PRJ_VISA_SIGN_List, new PRJ_VISA_SIGN_Entity { ISN_PRJ_VISA_SIGN = MandatoryRules.NewIsn(), DUE_PERSON = person.DUE, DUE_PERSON_PARENT = parent?.DUE, KIND = kind });

        public REF_LINK_Entity Append_REF_LINK(LINK_CL_Ref linkRef, EntityBaseRef target)
        {
            var link = DOC_RC_Helper.LinkRow(linkRef, target);
            link.ISN_REF_DOC = PrjRc.ISN_PRJ;
            PrjRc.REF_LINK_List.Add(link);
            return link;
        }

        public REF_FILE_Entity Append_REF_FILE(string name, string category = null) =>
            MandatoryRules.NewFile(PrjRc.ISN_PRJ, name, category, PrjRc.REF_FILE_List);

        public REF_FILE_EDS_Entity Append_REF_FILE_EDS(REF_FILE_Ref file) => MandatoryRules.NewEds(file, PrjRc.REF_FILE_List);

        public void ApplyDefaultRules() => MandatoryRules.ApplyArDefaults(PrjRc.DUE_DOCGROUP, PrjRc.AR_PRJ_VALUE_List.FirstOrDefault());

        public void ApplyDefaultRefFileRules(REF_FILE_Entity file) => MandatoryRules.ApplyFileDefaults(file, PrjRc.SECURLEVEL, User);

        public bool ValidateMandatoryRules(PrjMandatoryRules rules, List<string> absent) =>
            rules == PrjMandatoryRules.NoRules || MandatoryRules.Validate(PrjRc, absent);

        public int CalcOrderNum(string freeNum) => MandatoryRules.OrderNum(freeNum);

        /// <summary>No project of another batch in the group has the same number in the same year.</summary>
        public bool IsFreeNumUnique()
        {
            var q = new Query<PRJ_RC_Entity>();
            q.SetCriterion(p => p.DUE_DOCGROUP, PrjRc.DUE_DOCGROUP);
            q.SetCriterion(p => p.FREE_NUM, PrjRc.FREE_NUM);
            return !q.Search().Any(p => p.ISN_PRJ_BATCH != PrjRc.ISN_PRJ_BATCH && p.PRJ_DATE.Year == PrjRc.PRJ_DATE.Year);
        }
    }
}
