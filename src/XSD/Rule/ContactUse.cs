namespace Briraria.Delo.Sev.XSD.Rule
{
    using System;
    using System.Xml.Serialization;
    using System.Linq.Expressions;

   /// <remarks/>
   [System.SerializableAttribute()]
   public enum ContactUse
   {

      /// <remarks/>
      IfEmpty,
      /// <remarks/>
      Always,

      /// <remarks/>
      DoNotUse,
   }
}
