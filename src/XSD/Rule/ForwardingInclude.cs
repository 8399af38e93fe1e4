namespace Briraria.Delo.Sev.XSD.Rule
{
    using System;
    using System.Xml.Serialization;
    using System.Linq.Expressions;

   /// <remarks/>
   [System.SerializableAttribute()]
   public enum ForwardingInclude
   {

      /// <remarks/>
      None,

      /// <remarks/>
      All,

      /// <remarks/>
      First,
   }
}
