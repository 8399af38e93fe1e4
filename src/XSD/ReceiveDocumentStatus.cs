using System.Xml.Serialization;
namespace Briraria.Delo.Sev.XSD
{
   
    /// <remarks/>
    [System.SerializableAttribute()]
    public enum ReceiveDocumentStatus
    {

        /// <remarks/>
        Registered,

        /// <remarks/>
        NotRegistered,
    }


}
