using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Правила по обработке извещений.
    /// </summary>
    [Serializable]
    public class NotificationUpdateOptions
    {
        /// <summary>
        /// Both flags start true, so documents are marked and the stop-day window is calculated
        /// unless switched off.
        /// </summary>
        public NotificationUpdateOptions()
        {
            Update = true;
            StopDayCalc = true;
        }

        /// <summary>
        /// Помечать ли документ на отмену.
        /// </summary>
        [XmlAttribute]
        public bool Update { get; set; }

        /// <summary>
        /// Расчет количества календарных дней назад, в течение которых включать документ в отправку, если срок обработки извещения истек.
        /// </summary>
        [XmlAttribute]
        public bool StopDayCalc { get; set; }
    }
}
