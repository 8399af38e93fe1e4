using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Root for receiving project reports; the constructor builds every option with defaults.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class ReceiveProjectReportRule
    {
        public ReceiveProjectReportRule()
        {
            ScriptConfig = new ReceiveProjectReportConfig();
        }

        public ReceiveProjectReportConfig ScriptConfig { get; set; }
    }

    [Serializable]
    public class ReceiveProjectReportConfig
    {
        /// <summary>
        /// Default takes only the first executor, and visa/sign parsing and updating of the signer
        /// list are on.
        /// </summary>
        public ReceiveProjectReportConfig()
        {
            Contact = new ReceiveContactOptions();
            Executor = new Usable<ProjectExecutorUse> {Use = ProjectExecutorUse.First};
            VisaSign = new ReceiveProjectReportVisaSignOptions();
            VisaSignPersonUpdate = new BooleanUse {Use = true};
        }

        /// <summary>
        /// Параметры разбора адреса
        /// </summary>
        public ReceiveContactOptions Contact { get; set; }
        /// <summary>
        /// Параметры разбора исполнителя
        /// </summary>
        public Usable<ProjectExecutorUse> Executor { get; set; }
        /// <summary>
        /// Параметры разбора блока согласования/подписания
        /// </summary>
        public ReceiveProjectReportVisaSignOptions VisaSign { get; set; }
        /// <summary>
        /// Признак того, что будет обновляться состав согласующих и подписывающих лиц в задаче
        /// </summary>
        public BooleanUse VisaSignPersonUpdate { get; set; }
    }

    [Serializable]
    public class ReceiveProjectReportVisaSignOptions
    {
        /// <summary>
        /// Visa/sign parsing is on, with file options at their ReceiveFileOptions defaults.
        /// </summary>
        public ReceiveProjectReportVisaSignOptions()
        {
            Use = true;
            File = new ReceiveFileOptions();
        }
        /// <summary>
        /// Использовать или нет
        /// </summary>
        [XmlAttribute]
        public bool Use { get; set; }

        /// <summary>
        /// Параметры разбора дополнительных файлов
        /// </summary>
        public ReceiveFileOptions File { get; set; }
    }
}
