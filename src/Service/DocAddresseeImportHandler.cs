/*
 * Delegate type for void callbacks that receive a REF_SEND_Entity and an Addressee.
 */
namespace Briraria.Delo.Sev.Service
{
    using Briraria.Delo96.Api.Entities;
    using Briraria.Delo.XSD;

   public delegate void DocAddresseeImportHandler(REF_SEND_Entity send, Addressee addressee);
}
