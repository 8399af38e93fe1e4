namespace Briraria.Delo.Sev
{
    /// <summary>
    /// Event kinds of the SEV_REPORT rows written from received reports (ISN_REPORT_EVENT).
    /// Kinds that replace their previous row (delivery, failure, time stamp, registration) and the
    /// editing notices, appended one per notice, stay at or below 100, or equal 109; kinds that are
    /// appended once each lie above 100, so that a full report clears them before it writes them
    /// anew. 1 and 8 are the send result's kinds.
    /// </summary>
    public enum SevEventIsn : long
    {
        Frid_ReportDelivery = 2,
        Frid_ReportFailure = 3,
        ExamenResult = 4,
        DocumentEdited = 5,
        Frid_ResolutionPutting = 100,
        FridForwarding = 101,
        FridRedirection = 102,
        FridConsAction = 103,
        FridReport = 104,
        FridAnswer = 105,

        Delivery = 2,
        Failure = 3,
        ReportTime = 4,
        Editing = 5,
        Registration = 100,
        ProjectRegistration = 109,
        Direction = 110,
        VisaSign = 111,
        SingDocument = 112,
    }
}
