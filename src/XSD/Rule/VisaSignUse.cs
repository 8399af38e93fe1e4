using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum VisaSignUse
   {

      /// <remarks/>
      All,

      /// <remarks/>
      Extraction,

      /// <remarks/>
      None,
    }


}
