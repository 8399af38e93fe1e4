using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum VisaInclude
   {

      /// <remarks/>
      Addressee,

      /// <remarks/>
      All,

      /// <remarks/>
      Primary,
    }


}
