using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Root of project report rules, holding the envelope config and the notification config.
    /// </summary>
    [XmlRoot]
    [Serializable]
    ///<summary>
    ///Правила для генерации отчетов по проекту задачи
    ///</summary>
    public class SendProjectReportRule
    {
        public SendProjectReportRule()
        {
            ScriptConfig = new ProjectReportSendRuleConfig();
            NotificationConfig = new ProjectNotificationConfig();
        }

        public ProjectReportSendRuleConfig ScriptConfig { get; set; }
        public ProjectNotificationConfig NotificationConfig { get; set; }
    }

    [Serializable]
    ///<summary>
    ///Правила для заполнения оболочки во время генерации отчетов по проекту задачи
    ///</summary>
    public class ProjectReportSendRuleConfig
    {
        /// <summary>
        /// Only the contact section is configured here.
        /// </summary>
        public ProjectReportSendRuleConfig()
        {
            Contact = new SendContactOptions();
        }

        /// <summary>
        /// Параметры отправки адресной части
        /// </summary>
        public SendContactOptions Contact { get; set; }
        
    }

    [Serializable]
    ///<summary>
    ///Правила для генерации отчетов по проекту задачи
    ///</summary>
    public class ProjectNotificationConfig
    {
        /// <summary>
        /// Reports are triggered after 30 days by default, and visa and sign directions report only
        /// Sent entries.
        /// </summary>
        public ProjectNotificationConfig()
        {
            StopDayCount = 30;
            Reception = new BooleanInclude {Include = true};
            Registration = new BooleanInclude {Include = true};
            VisaDirection = new Includable<VisaSignInclude> {Include = VisaSignInclude.Sent};
            SignDirection = new Includable<VisaSignInclude> {Include = VisaSignInclude.Sent};
            Visa = new SendVisaSignReportOptions();
            Sign = new SendVisaSignReportOptions();
            FileOptions = new SendProjectFileOptions();
            ProjectRegistration = new SendProjectRegistrationReportOptions();
        }

        /// <summary>
        /// Количество дней при превышении которого будет генерироваться отчет. 
        /// 0 – каждый траблепоинт.
        /// </summary>
        [XmlAttribute]
        public int StopDayCount { get; set; }
        /// <summary>
        /// Параметры отправки отчета о получении проекта
        /// </summary>
        public BooleanInclude Reception { get; set; }
        /// <summary>
        /// Параметры отправки отчета о регистрации проекта
        /// </summary>
        public BooleanInclude Registration { get; set; }
        /// <summary>
        /// Параметры отправки отчетов по согласованию
        /// </summary>
        public Includable<VisaSignInclude> VisaDirection { get; set; }
        /// <summary>
        /// Параметры отправки отчетов по подписанию
        /// </summary>
        public Includable<VisaSignInclude> SignDirection { get; set; }
        /// <summary>
        /// Параметры отправки отчетов по согласованию
        /// </summary>
        public SendVisaSignReportOptions Visa { get; set; }
        /// <summary>
        /// Параметры отправки отчетов по подписанию
        /// </summary>
        public SendVisaSignReportOptions Sign { get; set; }
        /// <summary>
        /// Прикрепленные файлы проекта задачи от исполнителя
        /// </summary>
        public SendProjectFileOptions FileOptions { get; set; }
        /// <summary>
        /// Параметры отправки о регистрации проекта задачи
        /// </summary>
        public SendProjectRegistrationReportOptions ProjectRegistration { get; set; }
    }

    [Serializable]
    ///<summary>
    ///Параметры отправки отчетов по согласованию/подписанию
    ///</summary>
    public class SendVisaSignReportOptions
    {
        /// <summary>
        /// Default reports Sent entries and includes files.
        /// </summary>
        public SendVisaSignReportOptions()
        {
            Include = VisaSignInclude.Sent;
            File = new BooleanInclude {Include = true};
        }

        /// <summary>
        /// Признак необходимости получения данных из системы на основе заполненных данных
        /// </summary>
        [XmlAttribute]
        public VisaSignInclude Include { get; set; }

        /// <summary>
        /// Параметры отправки дополнительных файлов
        /// </summary>
        public BooleanInclude File { get; set; }
    }

    [Serializable]
    ///<summary>
    ///Параметры отправки отчета о регистрации проекта задачи
    ///</summary>
    public class SendProjectRegistrationReportOptions
    {
        /// <summary>
        /// Registration report and its files are on by default.
        /// </summary>
        public SendProjectRegistrationReportOptions()
        {
            Include = true;
            File = new BooleanInclude {Include = true};
        }

        /// <summary>
        /// Признак включения/отключения отправки отчета о регистрации проекта задачи
        /// </summary>
        [XmlAttribute]
        public bool Include { get; set; }

        /// <summary>
        /// Параметры отправки дополнительных файлов
        /// </summary>
        public BooleanInclude File { get; set; }
    }
}
