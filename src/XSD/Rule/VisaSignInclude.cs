using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum VisaSignInclude
   {

      /// <remarks/>
      All,

      /// <remarks/>
      Sent,

      /// <remarks/>
      None,
    }


}
