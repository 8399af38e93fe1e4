using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Файлы проекта документа.
    /// </summary>
    [Serializable]
    public class SendProjectFileOptions
    {
        /// <summary>
        /// Both strings start empty rather than null, and an empty value means the extension or
        /// access check is skipped.
        /// </summary>
        public SendProjectFileOptions()
        {
            Extensions = string.Empty;
            AccessList = string.Empty;
        }

        /// <summary>
        /// Разрешенные типы файлов, через ';'.
        /// Пустое значение равносильно игнорированию этой проверки.
        /// В файлах со среды СЭВ присутствует расширение такого вида (.jpg).
        /// </summary>
        [XmlAttribute]
        public string Extensions { get; set; }

        /// <summary>
        /// Максимально допустимый суммарный размер приложенных файлов. 
        /// Игнорирование данного настроечного параметра предусмотрено запуском без заполнения параметра.
        /// </summary>
        [XmlIgnore]
        public int? MaxLength { get; set; }

        /// <summary>
        /// XmlSerializer cannot write a nullable int as an attribute, so this string stands in for
        /// MaxLength under the same attribute name.
        /// </summary>
        [XmlAttribute("MaxLength")]
        public string _xmlSurrogateMaxLength
        {
            get
            {
                return MaxLength.ToString();
            }
            set
            {
                // An absent or empty attribute leaves MaxLength null, meaning no size limit; a
                // non-numeric value makes int.Parse throw during deserialization.
                MaxLength = string.IsNullOrEmpty(value) ? null as int? : int.Parse(value);
            }
        }

        /// <summary>
        /// XmlSerializer reads the "Specified" suffix to decide whether to emit the surrogate
        /// attribute, so a null MaxLength writes no attribute at all.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateMaxLengthSpecified
        {
            get
            {
                return MaxLength.HasValue;
            }
            set
            {
                // Setting true is ignored because the value itself arrives through the surrogate
                // setter.
                if (!value)
                {
                    MaxLength = null;
                }
            }
        }

        /// <summary>
        /// Доступ к файлам проекта.
        /// Список ФИО, для которых будут созданы права на доступ к файлам в документе СУД «Дело» перед передачей файлов на этап «Обработка передачи».
        /// Пустое значение равносильно игнорированию этой проверки.
        /// </summary>
        [XmlAttribute]
        public string AccessList { get; set; }
    }
}
