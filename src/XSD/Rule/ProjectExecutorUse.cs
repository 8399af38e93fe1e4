using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum ProjectExecutorUse
   {

      /// <remarks/>
      All,

      /// <remarks/>
      First,

      /// <remarks/>
      None,
    }


}
