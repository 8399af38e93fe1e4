namespace Briraria.Delo.Sev.XSD.Rule
{
    using System;
    using System.Xml.Serialization;
    using System.Linq.Expressions;

   /// <remarks/>
   [System.SerializableAttribute()]
   public enum VisaSignTermFlag
   {

      /// <remarks/>
      Hour,

      /// <remarks/>
      CalendarDay,

      /// <remarks/>
      WorkDay,
   }

}
