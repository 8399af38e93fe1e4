using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.XSD;

namespace Briraria.Delo.Sev.XSD
{
    /// <summary>
    /// Outcome of a document update; every list starts empty, so callers can add or enumerate
    /// without null checks.
    /// </summary>
    [Serializable]
    public class SevDocumentUpdateResult
    {
        /// <summary>
        /// Состояние обновления документа
        /// </summary>
        public SevDocumentUpdateState State { get; set; }

        /// <summary>
        /// Гриф целиком
        /// </summary>
        public string DeletedFileSecurity { get; set; }

        /// <summary>
        /// Признак того, что исполнитель - внешний
        /// </summary>
        public bool OwnerIsExternalExecutor { get; set; }

        /// <summary>
        /// Признак того, что хотя бы один исполнитель не ЭП
        /// </summary>
        public bool HasDeletedExecutor { get; set; }
        
        /// <summary>
        /// Repeated OfficialPerson elements directly under the result, with no wrapper element.
        /// </summary>
        [XmlElement]
        public List<OfficialPerson> OfficialPerson { get; set; } = new List<OfficialPerson>();

        /// <summary>
        /// Repeated Organization elements directly under the result, with no wrapper element.
        /// </summary>
        [XmlElement]
        public List<Organization> Organization { get; set; } = new List<Organization>();

        /// <summary>
        /// Файлы документа, чье расширение конфликтует с настройками
        /// </summary>
        [XmlArrayItem(ElementName="File")]
        public List<FileName> DocFileExtension { get; set; } = new List<FileName>();

        /// <summary>
        /// Файлы документа, чей размер конфликтует с настройками
        /// </summary>
        [XmlArrayItem(ElementName = "File")]
        public List<FileName> DocFileSize { get; set; } = new List<FileName>();

        /// <summary>
        /// Файлы резолюций, чье расширение конфликтует с настройками
        /// </summary>
        [XmlArrayItem(ElementName = "File")]
        public List<FileName> ResFileExtension { get; set; } = new List<FileName>();

        /// <summary>
        /// Файлы с грифом
        /// </summary>
        [XmlArrayItem(ElementName = "File")]
        public List<FileName> FileConfidentional { get; set; } = new List<FileName>();

        /// <summary>
        /// Файлы резолюций, чей размер конфликтует с настройками
        /// </summary>
        [XmlArrayItem(ElementName = "File")]
        public List<FileName> ResFileSize { get; set; } = new List<FileName>();

        /// <summary>
        /// Удаленные, но которых нет в списке уже удаленных (для ЭП)
        /// </summary>
        [XmlArrayItem("OfficialPerson")]
        public List<OfficialPerson> RepeatedExecutor { get; set; } = new List<OfficialPerson>();

        /// <summary>
        /// Неудаленные из-за ошибок
        /// </summary>
        [XmlArrayItem("OfficialPerson")]
        public List<OfficialPerson> NotDeletedExecutors { get; set; } = new List<OfficialPerson>();
        
        /// <summary>
        /// Without XML attributes, these lists serialize as a wrapper element holding items named
        /// after their item type.
        /// </summary>
        public List<OfficialPerson> DocWhoMissingPerson { get; set; } = new List<OfficialPerson>();

        public List<Department> DocWhoMissingDepartment { get; set; } = new List<Department>();
        
        public List<Rubric> Rubrics { get; set; } = new List<Rubric>();
    }

    /// <summary>
    /// File reference written as a single name attribute, e.g. &lt;File name="a.pdf"/&gt; inside
    /// the lists above.
    /// </summary>
    public class FileName
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
    }
}
