/*
 * Enumerates three protocol file kinds, numbered 0, 1 and 2 in declaration order.
 */
namespace Briraria.Delo.Sev.Service
{
    using Briraria.Delo.Sev.XSD;

   public enum SevProtocolFileType
    {
        DOC,
        RES,
        RES_VERSION
    }
}
