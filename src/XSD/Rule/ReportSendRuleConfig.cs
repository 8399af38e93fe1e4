/*
 * Holds a report rule's contact and task send options; the constructor creates both with their
 * defaults, so neither is null on a new instance.
 */
using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Конфигурация отправки документа.
    /// </summary>
    [Serializable]
    public class ReportSendRuleConfig
    {
        public ReportSendRuleConfig()
        {
            Contact = new SendContactOptions();
            Task = new SendTaskOptions();
        }

        public SendContactOptions Contact { get; set; }
        public SendTaskOptions Task { get; set; }

    }
}
