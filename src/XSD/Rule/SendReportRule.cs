using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Типовое правило подготовки документов "Сообщения".
    /// </summary>
    [Serializable, XmlRoot]
    public class SendReportRule
    {
        /// <summary>
        /// Both sections are created up front so a rule read from partial XML still has usable
        /// defaults.
        /// </summary>
        public SendReportRule()
        {
            ScriptConfig = new ReportSendRuleConfig();
            NotificationConfig = new NotificationConfig();
        }

        /// <summary>
        /// Конфигурация отправки документа.
        /// </summary>
        public ReportSendRuleConfig ScriptConfig { get; set; }

        /// <summary>
        /// Конфигурация включения в сообщения и переходов по обработке извещений.
        /// </summary>
        public NotificationConfig NotificationConfig { get; set; }
    }
}
