// Stand-in for the host program's platform API: the exchange events (SEV_REPORT) of a card or a
// project.
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    public partial class DOC_RC_Helper
    {
        /// <summary>A new event row of the card, put into <see cref="Changes"/>.</summary>
        public SEV_REPORT_Entity Append_SEV_REPORT(ORGANIZ_CL_Ref organiz) => SevReports.Append(Changes, DocRc.ISN_DOC, organiz);
    }

    public partial class PRJ_RC_Helper
    {
        /// <summary>A new event row of the project, put into <see cref="Changes"/>.</summary>
        public SEV_REPORT_Entity Append_SEV_REPORT(ORGANIZ_CL_Ref organiz) => SevReports.Append(Changes, PrjRc.ISN_PRJ, organiz);
    }

    static class SevReports
    {
        internal static SEV_REPORT_Entity Append(Changes changes, long isnDoc, ORGANIZ_CL_Ref organiz)
        {
            var report = new SEV_REPORT_Entity { ISN_SEV_REPORT = changes.CreateISN("SEQ_SEV_REPORT"), ISN_DOC = isnDoc, DUE_ORGANIZ = organiz.DUE };
            changes.Put(report);
            return report;
        }
    }
}
