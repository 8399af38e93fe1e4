using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Root for receive rules; all nested options are built in constructors, so a fresh rule
    /// carries every default shown.
    /// </summary>
    [XmlRoot]
    [Serializable]
    public class ReceiveDocumentRule
    {
        public ReceiveDocumentRule()
        {
            ScriptConfig = new DocumentReceiveRuleConfig();
        }

        public DocumentReceiveRuleConfig ScriptConfig { get; set; }
    }

    [Serializable]
    public class DocumentReceiveRuleConfig
    {
        /// <summary>
        /// Every sub-option is created here so a partly filled XML still yields non-null sections
        /// with their defaults.
        /// </summary>
        public DocumentReceiveRuleConfig()
        {
            Contact = new ReceiveContactOptions();
            Document = new ReceiveDocumentOptions();
            Task = new ReceiveTaskOptions();
            RegistrationParams = new RegistrationParams();
            UpdateParams = new UpdateParams();
        }

        /// <summary>
        /// Опции разбора контактов
        /// </summary>
        public ReceiveContactOptions Contact { get; set; }
        /// <summary>
        /// Опции разбора карточки
        /// </summary>
        public ReceiveDocumentOptions Document { get; set; }
        /// <summary>
        /// Опции разбора задачи
        /// </summary>
        public ReceiveTaskOptions Task { get; set; }
        /// <summary>
        /// Параметры регистрации
        /// </summary>
        public RegistrationParams RegistrationParams { get; set; }
        /// <summary>
        /// Параметры обновления карточки
        /// </summary>
        public UpdateParams UpdateParams { get; set; }
        /// <summary>
        /// Признак того, что нужно отправить в решение ручных вопросов после регистрации в системе
        /// </summary>
        public bool SendToManualQueue { get; set; }
    }

    [Serializable]
    public class ReceiveContactOptions
    {
        public ReceiveContactOptions()
        {
            // Default target folder for newly created organizations; the same default string is
            // used for RegistrationParams.Card.
            OrganizationFolder = "0.";
            Address = new ReceiveAddressOptions();
        }
        /// <summary>
        /// Опции для разбора адресной части
        /// </summary>
        public ReceiveAddressOptions Address { get; set; }
        /// <summary>
        /// Папка для новосозданных организаций
        /// </summary>
        public string OrganizationFolder { get; set; }
    }

    [Serializable]
    public class ReceiveAddressOptions
    {
        /// <summary>
        /// Address data is taken only under the IfEmpty condition by default, and region creation
        /// is on.
        /// </summary>
        public ReceiveAddressOptions()
        {
            Use = ContactUse.IfEmpty;
            Region = new BooleanUse {Use = true};
        }
        /// <summary>
        /// Условие использования
        /// </summary>
        [XmlAttribute]
        public ContactUse Use { get; set; }
        /// <summary>
        /// Признак необходимости создавать новый справочник субъекта
        /// </summary>
        public BooleanUse Region { get; set; }
    }

    /// <summary>
    /// Generic holder for an enum choice written as a Use attribute; T is limited to value types so
    /// the attribute is never null.
    /// </summary>
    [Serializable]
    public class Usable<T> where T : struct
    {
        /// <summary>
        /// Использовать или нет
        /// </summary>
        [XmlAttribute]
        public T Use { get; set; }
    }

    /// <summary>
    /// Non-generic boolean counterpart of Usable, also written as a Use attribute.
    /// </summary>
    [Serializable]
    public class BooleanUse
    {
        /// <summary>
        /// Использовать или нет
        /// </summary>
        [XmlAttribute]
        public bool Use { get; set; }
    }

    [Serializable]
    public class ReceiveDocumentOptions
    {
        /// <summary>
        /// Defaults take everything in: files, links, access, rubrics, extra fields, all tasks, and
        /// the sender as correspondent.
        /// </summary>
        public ReceiveDocumentOptions()
        {
            File = new ReceiveFileOptions();
            Link = new ReceiveLinkOptions();
            Access = new BooleanUse {Use = true};
            Rubric = new BooleanUse {Use = true};
            AdditionalField = new BooleanUse {Use = true};
            Task = new Usable<TaskUse> {Use = TaskUse.All};
            Correspondent = new Usable<CorrespondentUse> {Use = CorrespondentUse.Sender};
        }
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
        /// Признак необходимости создавать дополнительные справочники
        /// </summary>
        public BooleanUse AdditionalField { get; set; }
        /// <summary>
        /// Опции для разбора вложений
        /// </summary>
        public ReceiveFileOptions File { get; set; }
        /// <summary>
        /// Опции для разбора связанных документов
        /// </summary>
        public ReceiveLinkOptions Link { get; set; }
        /// <summary>
        /// Условие разбора тем(проекта задачи)
        /// </summary>
        public Usable<TaskUse> Task { get; set; }
        /// <summary>
        /// Условие разбора корреспондентов
        /// </summary>
        public Usable<CorrespondentUse> Correspondent { get; set; }
    }

    /// <summary>
    /// The default Use is true with empty extension and access lists.
    /// </summary>
    [Serializable]
    public class ReceiveFileOptions
    {
        public ReceiveFileOptions()
        {
            Use = true;
            Extensions = string.Empty;
            AccessList = string.Empty;
        }
        /// <summary>
        /// Признак необходимости разбора
        /// </summary>
        [XmlAttribute]
        public bool Use { get; set; }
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
        /// Доступные(права) - значение элемента Access_list в xml-описании
        /// <para>
        /// Возможные значения перечислены в GrantedKind
        /// </para>
        /// </summary>
        [XmlAttribute]
        public string AccessList { get; set; }
        /// <summary>
        /// Максимальный размер файла в килобайтах. Если файл имеет размер больше этого значения,
        /// он не попадет в разбор и не прикрепится к документу системы.
        /// По умолчанию 0 - все файлы будут разбираться.
        /// </summary>
        [XmlIgnore]
        public int? MaxLength { get; set; }
        /// <summary>
        /// Nullable int cannot be an XML attribute directly, so this string stands in for it.
        /// Reading "" gives null; "abc" makes int.Parse throw.
        /// </summary>
        [XmlAttribute("MaxLength")]
        public string _xmlSurrogateMaxLength
        {
            // Null gives "", but the Specified flag below keeps the attribute from being written
            // in that case.
            get { return MaxLength.ToString(); }
            set { MaxLength = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); }
        }
        /// <summary>
        /// False omits the MaxLength attribute; setting true leaves the value as it is.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateMaxLengthSpecified
        {
            get { return MaxLength.HasValue; }
            set { if (!value) MaxLength = null; }
        }        
    }

    [Serializable]
    public class ReceiveLinkOptions
    {
        public ReceiveLinkOptions()
        {
            // Default takes all links, and an empty type list means no filtering by type.
            Use = LinkUse.All;
            LinkTypeList = string.Empty;
        }
        /// <summary>
        /// Признак необходимости разбора
        /// </summary>
        [XmlAttribute]
        public LinkUse Use { get; set; }
        /// <summary>
        /// Типы нужных документов, если связанный документ имеет тип, отличный от данного,
        /// будет обнаружен - разбор прекратиться и связанные документы в разбор не попадут.
        /// Если тип не указан, то разбираются все типы связанных документов.
        /// <para>
        /// Разделяется через запятую, допускаются как английский, так и русский регистры, пример "Report,Письмо"
        /// </para>
        /// </summary>
        [XmlAttribute]
        public string LinkTypeList { get; set; }
    }

    [Serializable]
    public class ReceiveTaskOptions
    {
        /// <summary>
        /// All task parts (categories, notes, files) are parsed by default.
        /// </summary>
        public ReceiveTaskOptions()
        {
            Category = new BooleanUse{Use = true};
            Note = new BooleanUse {Use = true};
            File = new BooleanUse {Use = true};
        }
        /// <summary>
        /// Признак разбора видов задач
        /// </summary>
        public BooleanUse Category { get; set; }
        /// <summary>
        /// Признак разбора примечаний
        /// </summary>
        public BooleanUse Note { get; set; }
        /// <summary>
        /// Признак разбора вложений
        /// </summary>
        public BooleanUse File { get; set; }
    }

    [Serializable]
    public class RegistrationParams
    {
        public RegistrationParams()
        {
            // Default card folder; Cabinet keeps 0 when absent from the XML.
            Card = "0.";
        }
        /// <summary>
        /// Идентификатор папки, в которую будет помещен документ при регистрации в карточках
        /// </summary>
        public string Card { get; set; }
        /// <summary>
        /// Идентификатор папки, в которую будет помещен документ при регистрации в шкафах
        /// </summary>
        public long Cabinet { get; set; }
    }

    [Serializable]
    public class UpdateParams
    {
        /// <summary>
        /// Files and tasks are both updated by default.
        /// </summary>
        public UpdateParams()
        {
            File = new BooleanUse {Use = true};
            Task = new BooleanUse {Use = true};
        }
        /// <summary>
        /// Признак обновления вложений
        /// </summary>
        public BooleanUse File { get; set; }
        /// <summary>
        /// Признак разбора задачи и ее обновления
        /// </summary>
        public BooleanUse Task { get; set; }
    }
}
