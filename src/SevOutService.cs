namespace Briraria.Delo.Sev
{
    /// <summary>
    /// The outgoing exchange service; here only its rule kinds (SEV_RULE.RULE_KIND).
    /// </summary>
    public class SevOutService
    {
        public enum ServiceType
        {
            SendDocument = 1,
            ReceiveDocument = 2,
            SendReport = 3,
            ReceiveReport = 4,
            SendProject = 5,
            ReceiveProject = 6,
            SendProjectReport = 7,
            ReceiveProjectReport = 8,
        }
    }

    /// <summary>
    /// Rule kinds by what they are used for.
    /// </summary>
    public static class SevRulePurpose
    {
        public const int Report = (int)SevOutService.ServiceType.SendReport;
    }
}
