using System;
using System.Xml.Serialization;
using Briraria.Delo.XSD;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Root for send rules; Subscriptions defaults to Subscriptions.Empty instead of null.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class SendDocumentRule
    {
        public SendDocumentRule()
        {
            ScriptConfig = new SendDocumentRuleConfig();
            Subscriptions = Subscriptions.Empty;
        }

        public SendDocumentRuleConfig ScriptConfig { get; set; }

        public Subscriptions Subscriptions { get; set; }
    }

    [Serializable]
    public class SendDocumentRuleConfig
    {
        /// <summary>
        /// Contact, document and task sections always exist after construction.
        /// </summary>
        public SendDocumentRuleConfig()
        {
            Contact = new SendContactOptions();
            Document = new SendDocumentOptions();
            Task = new SendTaskOptions();
        }

        public SendContactOptions Contact { get; set; }
        public SendDocumentOptions Document { get; set; }
        public SendTaskOptions Task { get; set; }
    }

    [Serializable]
    public class SendContactOptions
    {
        public SendContactOptions()
        {
            Address = new SendAddressOptions();
        }
        /// <summary>
        /// Опции для заполнения адресной части
        /// </summary>
        public SendAddressOptions Address { get; set; }
    }

    /// <summary>
    /// Generic counterpart of Usable for send rules, written as an Include attribute; T is a value
    /// type so the attribute is never null.
    /// </summary>
    [Serializable]
    public class Includable<T> where T : struct
    {
        /// <summary>
        /// Условие по которому будет включено
        /// </summary>
        [XmlAttribute]
        public T Include { get; set; }
    }

    /// <summary>
    /// Boolean counterpart of Includable, written as an Include attribute.
    /// </summary>
    [Serializable]
    public class BooleanInclude
    {
        /// <summary>
        /// Включать или нет
        /// </summary>
        [XmlAttribute]
        public bool Include { get; set; }
    }

    [Serializable]
    public class SendAddressOptions
    {
        /// <summary>
        /// Address and region are both included by default.
        /// </summary>
        public SendAddressOptions()
        {
            Include = true;
            Region = new BooleanInclude {Include = true};
        }
        /// <summary>
        /// Признак включения
        /// </summary>
        [XmlAttribute]
        public bool Include { get; set; }
        /// <summary>
        /// Признак включения пока не понятно какой, но он есть
        /// </summary>
        public BooleanInclude Region { get; set; }
    }

    [Serializable]
    public class SendDocumentOptions
    {
        /// <summary>
        /// Defaults include everything, count only the user's own grants, and send items and
        /// resolutions in Extraction mode.
        /// </summary>
        public SendDocumentOptions()
        {
            UserGrantedOnly = true;
            File = new SendFileOptions();
            Link = new SendLinkOptions();
            Access = new BooleanInclude {Include = true};
            Rubric = new BooleanInclude {Include = true};
            Visa = new BooleanInclude {Include = true};
            Addressee = new Includable<AddresseeInclude> {Include = AddresseeInclude.All};
            AdditionalField = new BooleanInclude {Include = true};
            Item = new Includable<ItemInclude> {Include = ItemInclude.Extraction};
            Resolution = new Includable<ResolutionInclude> {Include = ResolutionInclude.Extraction};
        }
        /// <summary>
        /// Признак необходимости учитывать только выданные на него захваты
        /// </summary>
        [XmlAttribute]
        public bool UserGrantedOnly { get; set; }
        /// <summary>
        /// Признак необходимости заполнения доступа
        /// </summary>
        public BooleanInclude Access { get; set; }
        /// <summary>
        /// Признак необходимости заполнения рубрик вида документа
        /// <para>Если
        /// false - то рубрики заполняться не будут
        /// </para>
        /// </summary>
        public BooleanInclude Rubric { get; set; }
        /// <summary>
        /// Признак необходимости заполнения виз
        /// </summary>
        public BooleanInclude Visa { get; set; }
        /// <summary>
        /// Условие адресатов
        /// </summary>
        public Includable<AddresseeInclude> Addressee { get; set; }
        /// <summary>
        /// Признак необходимости заполнения дополнительных справочников
        /// </summary>
        public BooleanInclude AdditionalField { get; set; }
        /// <summary>
        /// Опции заполнения вложений
        /// </summary>
        public SendFileOptions File { get; set; }
        /// <summary>
        /// Опции заполнения связанных документов
        /// </summary>
        public SendLinkOptions Link { get; set; }
        /// <summary>
        /// Опции заполнения резолюций
        /// </summary>
        public Includable<ItemInclude> Item { get; set; }
        /// <summary>
        /// Опции заполнения исполнителей резолюций
        /// </summary>
        public Includable<ResolutionInclude> Resolution { get; set; }
    }

    [Serializable]
    public class SendFileOptions  
    {
        /// <summary>
        /// Include is on by default and empty extensions mean any extension; MaxLength stays null
        /// and is omitted.
        /// </summary>
        public SendFileOptions()
        {
            Include = true;
            Extensions = string.Empty;
            AccessList = string.Empty;
        }
        /// <summary>
        /// Признак необходимости заполнения
        /// </summary>
        [XmlAttribute]
        public bool Include { get; set; }
        /// <summary>
        /// Расширения файлов которые будут включены, если пусто - то включаются файлы с любым расширением
        /// <para>
        /// Разделяется через запятую, пример "pdf,docx"
        /// </para> 
        /// </summary>
        [XmlAttribute]
        public string Extensions { get; set; }
        /// <summary>
        /// Доступные(права) - значение элемента Access_list в xml-описании
        /// <para>
        /// Возможные значения перечислены в GrantedKind
        /// </para>
        /// </summary>
        [XmlAttribute]
        public string AccessList { get; set; }
        /// <summary>
        /// Максимальный размер файла в байтах. Если файл имеет размер больше этого значения,
        /// он не попадет в заполнение и не прикрепится к xml-описанию при отправке.
        /// По умолчанию 0 - все файлы попадут.
        /// </summary>
        [XmlIgnore]
        public int? MaxLength { get; set; }
        /// <summary>
        /// Same string surrogate as the receive options: "" gives null, non-numeric text throws on
        /// read.
        /// </summary>
        [XmlAttribute("MaxLength")]
        public string _xmlSurrogateMaxLength
        {
            get { return MaxLength.ToString(); }
            set { MaxLength = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); }
        }
        /// <summary>
        /// False leaves MaxLength out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateMaxLengthSpecified
        {
            get { return MaxLength.HasValue; }
            set { if (!value) MaxLength = null; }
        }
    }

    [Serializable]
    public class SendLinkOptions
    {
        /// <summary>
        /// All links by default; an empty type list means every type.
        /// </summary>
        public SendLinkOptions()
        {
            Include = LinkInclude.All;
            LinkTypeList = string.Empty;
        }
        /// <summary>
        /// Признак необходимости заполнения
        /// </summary>
        [XmlAttribute]
        public LinkInclude Include { get; set; }
        /// <summary>
        /// Типы документов, по которым она будет установлена.
        /// Если тип не указан, то заполняются все типы связанных документов.
        /// <para>
        /// Разделяется через запятую, используется английский регистр, пример "Report,Letter,Law,ContractExecution, 
        /// LetterOfMemorandum,Doc,Contract,Order,Meeting,Protocol,ArchiveAppraisalReport,Information,Dispute,Claim"
        /// </para>
        /// </summary>
        [XmlAttribute]
        public string LinkTypeList { get; set; }
    }

    [Serializable]
    public class SendTaskOptions
    {
        /// <summary>
        /// Every task field is included by default, and the Executor and FileOptions sections get
        /// their own default instances.
        /// </summary>
        public SendTaskOptions()
        {
            Text = new BooleanInclude {Include = true};
            Category = new BooleanInclude {Include = true};
            Note = new BooleanInclude {Include = true};
            ControlState = new BooleanInclude {Include = true};
            PlanDate = new BooleanInclude {Include = true};
            Controller = new BooleanInclude {Include = true};
            Summary = new BooleanInclude {Include = true};
            FactDate = new BooleanInclude {Include = true};
            Status = new BooleanInclude {Include = true};
            Resume = new BooleanInclude {Include = true};
            Executor = new SendTaskExecutorOptions();
            Eds = new BooleanInclude {Include = true};
            File = new BooleanInclude {Include = true};
            FileOptions = new SendProjectFileOptions();
        }

        /// <summary>
        /// Признак необходимости заполнения составного краткого содержания
        /// </summary>
        public BooleanInclude Text { get; set; }
        /// <summary>
        /// Признак необходимости заполнения видов проекта задачи
        /// </summary>
        public BooleanInclude Category { get; set; }
        /// <summary>
        /// Признак необходимости заполнения примечаний
        /// </summary>
        public BooleanInclude Note { get; set; }
        /// <summary>
        /// Признак необходимости заполнения состояния контроля
        /// </summary>
        public BooleanInclude ControlState { get; set; }
        /// <summary>
        /// Признак необходимости заполнения даты контроля
        /// </summary>
        public BooleanInclude PlanDate { get; set; }
        /// <summary>
        /// Признак необходимости заполнения сведений о контролере
        /// </summary>
        public BooleanInclude Controller { get; set; }
        /// <summary>
        /// Признак необходимости заполнения содержания проекта задачи
        /// </summary>
        public BooleanInclude Summary { get; set; }
        /// <summary>
        /// Признак необходимости заполнения фактической даты
        /// </summary>
        public BooleanInclude FactDate { get; set; }
        /// <summary>
        /// Признак необходимости заполнения сведений о стадии проекта задачи
        /// </summary>
        public BooleanInclude Status { get; set; }
        /// <summary>
        /// Признак необходимости заполнения описания результата
        /// </summary>
        public BooleanInclude Resume { get; set; }
        /// <summary>
        /// Опции заполнения исполнителя(ей)
        /// </summary>
        public SendTaskExecutorOptions Executor { get; set; }
        /// <summary>
        /// Признак необходимости заполнения признака проекта ЭП
        /// </summary>
        public BooleanInclude Eds { get; set; }
        /// <summary>
        /// Признак необходимости заполнения прикрепленных файлов
        /// </summary>
        public BooleanInclude File { get; set; }
        /// <summary>
        /// Опции заполнения прикрепленных файлов
        /// </summary>
        public SendProjectFileOptions FileOptions { get; set; }
    }

    [Serializable]
    public class SendTaskExecutorOptions
    {
        /// <summary>
        /// All executors and their reports are included, but executor files are off by default
        /// while their FileOptions still exist.
        /// </summary>
        public SendTaskExecutorOptions()
        {
            Include = ExecutorInclude.All;
            Report = new BooleanInclude {Include = true};
            File = new BooleanInclude {Include = false};
            FileOptions = new SendProjectFileOptions();
        }
        /// <summary>
        /// Условие заполнения исполнителя
        /// </summary>
        [XmlAttribute]
        public ExecutorInclude Include { get; set; }
        /// <summary>
        /// Признак необходимости заполнения рапорта исполнителя
        /// </summary>
        public BooleanInclude Report { get; set; }
        /// <summary>
        /// Признак необходимости заполнения дополнительных файлов обычных исполнителей
        /// </summary>
        public BooleanInclude File { get; set; }
        /// <summary>
        /// Опции заполнения дополнительных файлов обычных исполнителей
        /// </summary>
        public SendProjectFileOptions FileOptions { get; set; }
    }
}
