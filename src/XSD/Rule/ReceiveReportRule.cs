using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Root for receiving reports; the constructor fills every section.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class ReceiveReportRule
    {
        public ReceiveReportRule()
        {
            ScriptConfig = new ReceiveReportConfig();
        }

        public ReceiveReportConfig ScriptConfig { get; set; }
    }

    [Serializable]
    public class ReceiveReportConfig
    {
        public ReceiveReportConfig()
        {
            Contact = new ReceiveContactOptions();
            Registration = new RecieveRegistrationOption();
            Task = new ReceiveReportTaskOptions();
        }

        /// <summary>
        /// Параметры разбора адреса
        /// </summary>
        public ReceiveContactOptions Contact { get; set; }
        /// <summary>
        /// Параметры разбора регистрации
        /// </summary>
        public RecieveRegistrationOption Registration { get; set; }
        /// <summary>
        /// Параметры разбора задачи
        /// </summary>
        public ReceiveReportTaskOptions Task { get; set; }
    }

    [Serializable]
    public class RecieveRegistrationOption
    {
        /// <summary>
        /// Receipt marking is on by default.
        /// </summary>
        public RecieveRegistrationOption()
        {
            MarkAddresse = true;
        }

        /// <summary>
        /// Признак того, что нужно проставлять отметку получения в документе, по которому пришел отчет
        /// </summary>
        [XmlAttribute]
        public bool MarkAddresse { get; set; }
    }

    [Serializable]
    public class ReceiveReportTaskOptions
    {
        /// <summary>
        /// Report creation and reading of executor files are both on by default.
        /// </summary>
        public ReceiveReportTaskOptions()
        {
            MarkExecutor = true;
            ExecutorFile = new BooleanUse { Use = true};
        }
        /// <summary>
        /// Признак того, что нужно создать отчет
        /// </summary>
        [XmlAttribute]
        public bool MarkExecutor { get; set; }
        /// <summary>
        /// Признак того, что нужно распознать доп файлы
        /// </summary>
        public BooleanUse ExecutorFile { get; set; }
    }

}
