using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Конфигурация включения в сообщения и переходов по обработке извещений.
    /// </summary>
    [Serializable]
    public class NotificationConfig
    {
        /// <summary>
        /// Every notification section is included by default, with a 30-day look-back for documents
        /// whose notice deadline has passed.
        /// </summary>
        public NotificationConfig()
        {
            // Measured in calendar days, so 30 covers roughly one month back from today.
            StopDayCount = 30;
            Reception = new BooleanInclude { Include = true };
            Registration = new BooleanInclude { Include = true };
            // Only the latest forwarding record is sent unless All is configured.
            Forwarding = new Includable<ForwardingInclude> { Include = ForwardingInclude.First };
            // All consideration answers are sent by default.
            Consideration = new Includable<ConsiderationInclude> { Include = ConsiderationInclude.All };
            Report = new BooleanInclude { Include = true };
            Redirection = new BooleanInclude { Include = true };
            Answer = new BooleanInclude { Include = true };
            UpdateOptions = new NotificationUpdateOptions();
        }

        /// <summary>
        /// Количество календарных дней назад, в течение которых включать документ в отправку, если срок обработки извещения истёк.
        /// </summary>
        [XmlAttribute]
        public int StopDayCount { get; set; }

        /// <summary>
        /// Дата приёма.
        /// </summary>
        public BooleanInclude Reception { get; set; }
        /// <summary>
        /// Рег.данные.
        /// </summary>
        public BooleanInclude Registration { get; set; }
        /// <summary>
        /// Сведения из узла "Пересылка", включать только последнюю, или все.
        /// </summary>
        public Includable<ForwardingInclude> Forwarding { get; set; }
        /// <summary>
        /// Ответ на токен. 
        /// </summary>
        public Includable<ConsiderationInclude> Consideration { get; set; }
        /// <summary>
        /// Уведомление о готовности ответа.
        /// </summary>
        public BooleanInclude Report { get; set; }
        /// <summary>
        /// Ответ на токен - переадресация.
        /// </summary>
        public BooleanInclude Redirection { get; set; }
        /// <summary>
        /// Ответ на токен - ответ.
        /// </summary>
        public BooleanInclude Answer { get; set; }
        /// <summary>
        /// Правила по обработке извещений.
        /// </summary>
        public NotificationUpdateOptions UpdateOptions { get; set; }

    }
}
