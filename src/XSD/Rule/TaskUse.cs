using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum TaskUse
   {

      /// <remarks/>
      None,

      /// <remarks/>
      All,

      /// <remarks/>
      Own,
    }


}
