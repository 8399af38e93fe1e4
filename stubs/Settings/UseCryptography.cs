// Stand-in for the host program's platform API: the cryptography settings.
namespace Briraria.Delo.Settings.Cryptography;

/// <summary>
/// Settings for the cryptography used when sending; the module reads none of them itself.
/// </summary>
public class UseCryptography
{
}
