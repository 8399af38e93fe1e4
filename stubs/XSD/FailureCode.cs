// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
namespace Briraria.Delo.XSD
{
    /// <summary>Codes of a failure notice (Failure.Code); 0 is a refusal given by a person.</summary>
    public enum FailureCode
    {
        UnregisteredRecipient = 1,
    }
}
