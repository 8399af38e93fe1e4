namespace Briraria.Delo.Sev.XSD.Rule
{
    using System;
    using System.Xml.Serialization;
    using System.Linq.Expressions;
    using System.Collections.Generic;

   /// <remarks/>
   [System.SerializableAttribute()]
   public enum LinkUse
   {

      /// <remarks/>
      None,

      /// <remarks/>
      All,

      /// <remarks/>
      List,
   }
}
