namespace Briraria.Delo.Sev
{
    /// <summary>
    /// Codes of the SEV_COLLISION table that mark a repeated receipt of a message.
    /// </summary>
    public enum SevCollisionCode
    {
        SecondReceiving = 12,
        SecondReceivingRejected_DEP = 19,
        SecondReceivingRejected_USER = 20,
    }
}
