using System;

namespace Briraria.Delo.Sev.XSD.Rule
{
   /// <remarks/>
   [System.SerializableAttribute()]
   public enum TermInclude
   {

      /// <remarks/>
      Direction,

      /// <remarks/>
      Plan,

      /// <remarks/>
      None,
    }


}
