/*
 * Enumerates three protocol kinds, numbered 0, 1 and 2 in declaration order.
 */
namespace Briraria.Delo.Sev.Email;

public enum ProtocolType
{
   DOCUMENT,
   RESOLUTION,
   RESOLUTION_VERSION
}
