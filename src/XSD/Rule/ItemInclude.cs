using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum ItemInclude
   {

      /// <remarks/>
      None,

      /// <remarks/>
      All,

      /// <remarks/>
      Extraction,
    }


}
