using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum SignInclude
   {

      /// <remarks/>
      Addressee,

      /// <remarks/>
      All,
    }


}
