/*
 * Plain data holder for report header values, with public get/set properties and no behavior of
 * its own.
 */
using System;

namespace Briraria.Delo.Sev.Service
{
    internal class ReportHeaderParms
    {
        public string RETURN_ID { get; set; }
        public string EDMS_NAME { get; set; }
        public string EDMS_VERSION { get; set; }
        public string EDMS_UID { get; set; }
        public string DOC_UID { get; set; }
        public string DOC_VERSION_UID { get; set; }
        public string DOC_NUMBER { get; set; }
        /// <summary>
        /// Nullable, so a header can omit the document date; the string fields stay null until set.
        /// </summary>
        public DateTime? DOC_DATE { get; set; }
        public string DOC_GROUP { get; set; }
        public string DOC_GROUP_UID { get; set; }
    }
}
