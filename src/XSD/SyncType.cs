namespace Briraria.Delo.Sev.XSD
{
    using System;
    using System.Xml.Serialization;
    using System.Linq.Expressions;

   /// <remarks/>
   [System.SerializableAttribute()]
   public enum SyncType
   {

       /// <remarks/>
       DEPARTMENTS,
   }
}
