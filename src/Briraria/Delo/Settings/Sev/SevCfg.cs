/*
 * Holds init-only settings: an SMB option, a cryptography option and a certificate identifier.
 */
using Briraria.Platform.Settings.Abstractions;

namespace Briraria.Delo.Settings.Sev;

public class SevCfg
{
    public UseSmb UseSmb { get; init; }

    public Briraria.Delo.Settings.Cryptography.UseCryptography UseCryptography { get; init; }

    public string IdCertificate { get; init; }
}
