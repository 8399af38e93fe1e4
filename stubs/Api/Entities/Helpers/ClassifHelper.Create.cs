// Stand-in for the host program's platform API: new organisations, contacts and citizens.
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    public static partial class ClassifHelper
    {
        /// <summary>A new organisation under the parent ("0." when none), with its own contact
        /// (ORDERNUM 0); it is put into the changes and its keys can be read at once.</summary>
        public static ORGANIZ_CL_Entity CreateEmptyOrganization(ORGANIZ_CL_Entity parent, Changes changes)
        {
            long isn = changes.CreateISN("SEQ_CLASSIF");
            var org = EntityUpdateHelper.CreateEmpty<ORGANIZ_CL_Entity>();
            org.DUE = (parent?.DUE ?? "0.") + isn + ".";
            org.ISN_NODE = isn;
            org.ISN_LCLASSIF = isn;
            org.IS_NODE = 1;
            AppendContact(org, changes).ORDERNUM = 0;
            changes.Put(org);
            return org;
        }

        /// <summary>A new contact of the organisation, with its key, after the ones it has.</summary>
        public static CONTACT_Entity AppendContact(ORGANIZ_CL_Entity org, Changes changes)
        {
            var contact = EntityUpdateHelper.CreateEmpty<CONTACT_Entity>();
            contact.ISN_CONTACT = changes.CreateISN("SEQ_CLASSIF");
            contact.ISN_ORGANIZ = org.ISN_NODE;
            contact.DUE_ORGANIZ = org.DUE;
            contact.ORDERNUM = org.CONTACT_List.Select(c => c.ORDERNUM).DefaultIfEmpty(0).Max() + 1;
            org.CONTACT_List.Add(contact);
            return contact;
        }
    }

    public static class CITIZEN_Helper
    {
        /// <summary>No other citizen (but the one given) has the same name, city, zip code,
        /// address, e-mail, INN and SNILS.</summary>
        public static bool IsUnique(long? isn, string fio, string city, string zipCode, string address, string email, string inn, string snils)
        {
            bool same(string a, string b) => string.Equals(a ?? "", b ?? "", System.StringComparison.OrdinalIgnoreCase);
            return !EntityHelper.Search<CITIZEN_Entity>(new SearchArguments()).Any(c => c.ISN_CITIZEN != isn
                && same(c.CLASSIF_NAME, fio) && same(c.CITIZEN_CITY, city) && same(c.ZIPCODE, zipCode)
                && same(c.CITIZEN_ADDR, address) && same(c.E_MAIL, email) && same(c.INN, inn) && same(c.SNILS, snils));
        }
    }
}
