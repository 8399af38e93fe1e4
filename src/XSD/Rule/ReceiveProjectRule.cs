using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Root for receiving projects; the constructor fills every section.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class ReceiveProjectRule
    {
        public ReceiveProjectRule()
        {
            ScriptConfig = new ProjectReceiveRuleConfig();
        }

        public ProjectReceiveRuleConfig ScriptConfig { get; set; }
    }

    [Serializable]
    public class ProjectReceiveRuleConfig
    {
        /// <summary>
        /// Contact, project and registration sections always exist after construction.
        /// </summary>
        public ProjectReceiveRuleConfig()
        {
            Contact = new ReceiveContactOptions();
            Project = new ReceiveProjectOptions();
            RegistrationParams = new ProjectRegistrationParams();
        }

        /// <summary>
        /// Опции разбора контактов
        /// </summary>
        public ReceiveContactOptions Contact { get; set; }
        /// <summary>
        /// Опции разбора проекта
        /// </summary>
        public ReceiveProjectOptions Project { get; set; }
        /// <summary>
        /// Параметры регистрации
        /// </summary>
        public ProjectRegistrationParams RegistrationParams { get; set; }
    }

    [Serializable]
    public class ReceiveProjectOptions
    {
        /// <summary>
        /// Defaults parse everything, keep only the first executor, and give Visa and Sign separate
        /// instances so changing one leaves the other alone.
        /// </summary>
        public ReceiveProjectOptions()
        {
            FileOptions = new ReceiveProjectFileOptions();
            File = new BooleanUse {Use = true};
            Link = new ReceiveLinkOptions();
            Access = new BooleanUse {Use = true};
            Rubric = new BooleanUse {Use = true};
            Addressee = new BooleanUse {Use = true};
            AdditionalField = new BooleanUse {Use = true};
            Executor = new Usable<ProjectExecutorUse> {Use = ProjectExecutorUse.First};
            Visa = new ReceiveVisaSignOptions();
            Sign = new ReceiveVisaSignOptions();
        }
        /// <summary>
        /// Параметры разбора вложений проекта
        /// </summary>
        public ReceiveProjectFileOptions FileOptions { get; set; }
        /// <summary>
        /// Признак разбора вложений проекта
        /// </summary>
        public BooleanUse File { get; set; }
        /// <summary>
        /// Опции для разбора связанных документов
        /// </summary>
        public ReceiveLinkOptions Link { get; set; }
        /// <summary>
        /// Признак разбора доступа
        /// </summary>
        public BooleanUse Access { get; set; }
        /// <summary>
        /// Признак необходимости создавать рубрики вида документа
        /// <para>Если
        /// false - то рубрики будут проигнорированы с учетом наличия/отсутствия в системе
        /// </para>
        /// </summary>
        public BooleanUse Rubric { get; set; }
        /// <summary>
        /// Признак разбора адресата
        /// </summary>
        public BooleanUse Addressee { get; set; }
        /// <summary>
        /// Признак необходимости создавать дополнительные справочники
        /// </summary>
        public BooleanUse AdditionalField { get; set; }
        /// <summary>
        /// Условие разбора исполнителей
        /// </summary>
        public Usable<ProjectExecutorUse> Executor { get; set; }
        /// <summary>
        /// Параметры разбора согласующих лиц
        /// </summary>
        public ReceiveVisaSignOptions Visa { get; set; }
        /// <summary>
        /// Параметры разбора подписывающих лиц
        /// </summary>
        public ReceiveVisaSignOptions Sign { get; set; }
    }

    [Serializable]
    public class ReceiveProjectFileOptions
    {
        /// <summary>
        /// Empty extensions by default; MaxLength stays null and is left out of the XML.
        /// </summary>
        public ReceiveProjectFileOptions()
        {
            Extensions = string.Empty;
        }
        /// <summary>
        /// Расширения нужных файлов, если файл с расширением отличным от данного,
        /// будет обнаружен - разбор прекратиться и вложения в разбор не попадут
        /// <para>
        /// Разделяется через запятую, пример "pdf,docx"
        /// </para>
        /// </summary>
        [XmlAttribute]
        public string Extensions { get; set; }

        /// <summary>
        /// Максимальный размер файла в байтах. Если файл имеет размер больше этого значения,
        /// он не попадет в разбор и не прикрепится к документу системы.
        /// По умолчанию 0 - все файлы будут разбираться.
        /// </summary>
        [XmlIgnore]
        public int? MaxLength { get; set; }
        /// <summary>
        /// String surrogate for the nullable size; "" reads as null and a non-numeric value throws.
        /// </summary>
        [XmlAttribute("MaxLength")]
        public string _xmlSurrogateMaxLength
        {
            get { return MaxLength.ToString(); }
            set { MaxLength = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); }
        }
        /// <summary>
        /// Controls whether MaxLength is written; only false clears it.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateMaxLengthSpecified
        {
            get { return MaxLength.HasValue; }
            set { if (!value) MaxLength = null; }
        }
    }

    [Serializable]
    public class ReceiveVisaSignOptions
    {
        public ReceiveVisaSignOptions()
        {
            // Default takes every visa/signer entry, with content parsing on and sending off.
            Use = VisaSignUse.All;
            Content = new ReceiveVisaSignContentOptions();
            SendOptions = new ReceiveVisaSignSendOptions();
        }
        /// <summary>
        /// Признак необходимости получения данных из системы на основе заполненных данных
        /// </summary>
        [XmlAttribute]
        public VisaSignUse Use { get; set; }
        /// <summary>
        /// Параметры разбора блока согласования/подписания
        /// </summary>
        public ReceiveVisaSignContentOptions Content { get; set; }
        /// <summary>
        /// Параметры сохранения согласующих/подписывающих лиц в проект
        /// </summary>
        public ReceiveVisaSignSendOptions SendOptions { get; set; }
    }

    [Serializable]
    public class ReceiveVisaSignContentOptions
    {
        public ReceiveVisaSignContentOptions()
        {
            Use = true;
            File = new BooleanUse {Use = true};
        }
        /// <summary>
        /// Использовать или нет
        /// </summary>
        [XmlAttribute]
        public bool Use { get; set; }

        /// <summary>
        /// Параметры разбора дополнительных файлов
        /// </summary>
        public BooleanUse File { get; set; }
    }

    /// <summary>
    /// Send and Term default to false and 0; Term is read in units chosen by TermFlag.
    /// </summary>
    [Serializable]
    public class ReceiveVisaSignSendOptions
    {
        /// <summary>
        /// Признак того, что нужно передавать блок и ждать реакции
        /// Если true, то отправка сработает только если согласующие/подписывающие лица полностью заполнены на основе:
        /// 1. Данных из SEV
        /// 2. Данных из оболочки (заполненных через внешний интерфейс или при разборе)
        /// </summary>
        [XmlAttribute]
        public bool Send { get; set; }
        /// <summary>
        /// Значение срока, с газванием TermFlag. TermFlag = Day - в днях, TermFlag = Date (timestamp) - датой
        /// </summary>
        [XmlAttribute]
        public int Term { get; set; }
        /// <summary>
        /// Enum kept out of XML; it is written as its integer value through the surrogate below.
        /// </summary>
        [XmlIgnore]
        public VisaSignTermFlag TermFlag { get; set; }
        [XmlAttribute("TermFlag")]
        public int _xmlSurrogateTermFlag
        {
            // An integer with no matching enum member is still accepted on read, since the cast
            // does no check.
            get { return (int)TermFlag; }
            set { TermFlag = (VisaSignTermFlag)value; }
        }
    }

    /// <summary>
    /// Both values stay at 0 or null unless the XML sets them.
    /// </summary>
    [Serializable]
    public class ProjectRegistrationParams
    {
        public long ExecutorListID { get; set; }

        public string RepresentativePerson { get; set; }
    }
}
