/*
 * Serializable update state with the same member names as EmailDocumentUpdateState; None, Full and
 * Partial take values 0, 1 and 2 by declaration order.
 */
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD
{
    using System;
    using System.Xml.Serialization;
    using System.Linq.Expressions;

   [System.SerializableAttribute()]
   public enum SevDocumentUpdateState
   {

       /// <remarks/>
       None,

       /// <remarks/>
       Full,

       /// <remarks/>
       Partial,
   }
}
