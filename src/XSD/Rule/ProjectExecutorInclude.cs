using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum ProjectExecutorInclude
   {

      /// <remarks/>
      All,

      /// <remarks/>
      First,

      /// <remarks/>
      None,
    }


}
