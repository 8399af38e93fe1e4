using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;

namespace Briraria.Delo.Sev.XSD.Claim
{
    /// <summary>
    /// Претенция.
    /// </summary>
    [Serializable, XmlRoot]
    public class Claim
    {
        /// <summary>
        /// Lists start empty so the claim can be filled or serialized without null checks;
        /// CompleteVisaSignList in ProjectClaim has no such default.
        /// </summary>
        public Claim()
        {
            RefSendList = new List<RefSend>();
            RefFileList = new List<RefFile>();
            RefLinkList = new List<RefLink>();
            ResolutionList = new List<Resolution>();
        }

        /// <summary>
        /// Проверять ли ИОД.
        /// </summary>
        public bool CheckIOD { get; set; }

        /// <summary>
        /// Set alongside CheckIOD; the check result kept separately from whether the check was
        /// requested.
        /// </summary>
        public bool IsIOD { get; set; }

        /// <summary>
        /// Документ.
        /// </summary>
        public DocRc DocRc { get; set; }

        /// <summary>
        /// Отправляемые документы.
        /// </summary>
        public List<RefSend> RefSendList { get; set; }

        /// <summary>
        /// Файлы подлежащие отправке.
        /// </summary>
        public List<RefFile> RefFileList { get; set; }

        /// <summary>
        /// Связи документа.
        /// </summary>
        public List<RefLink> RefLinkList { get; set; }

        /// <summary>
        /// Поручения.
        /// </summary>
        public List<Resolution> ResolutionList { get; set; }

        /// <summary>
        /// Тема пакета.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Тело сообщения.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Правила для отправки.
        /// </summary>
        public SendDocumentRuleConfig Config { get; set; }

        /// <summary>
        /// Подписки.
        /// </summary>
        public Subscriptions Subscriptions { get; set; }

        /// <summary>
        /// Отправитель.
        /// </summary>
        public OrganizationRef Sender { get; set; }

    }

    /// <summary>
    /// Документ.
    /// </summary>
    [Serializable]
    public class DocRc
    {
        /// <summary>
        /// ISN_DOC.
        /// </summary>
        [XmlAttribute]
        public long ISN_DOC { get; set; }
    }

    /// <summary>
    /// Ссылка на отправляемый документ.
    /// </summary>
    [Serializable]
    public class RefSend
    {
        /// <summary>
        /// ISN_REF_SEND
        /// </summary>
        [XmlAttribute]
        public long ISN_REF_SEND { get; set; }
    }

    /// <summary>
    /// Файл подлежащий отправке.
    /// </summary>
    [Serializable]
    public class RefFile
    {
        /// <summary>
        /// Конфиденциальный.
        /// </summary>
        [XmlAttribute]
        public bool Confidential { get; set; }

        /// <summary>
        /// ISN_REF_FILE файла.
        /// </summary>
        [XmlAttribute]
        public long ISN_REF_FILE { get; set; }

        /// <summary>
        /// Путь до файла.
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }
    }

    /// <summary>
    /// Связь с документом.
    /// </summary>
    [Serializable]
    public class RefLink
    {
        /// <summary>
        /// ISN_REF_LINK.
        /// </summary>
        [XmlAttribute]
        public long ISN_REF_LINK { get; set; }
    }

    /// <summary>
    /// Поручения.
    /// </summary>
    [Serializable]
    public class Resolution
    {
        /// <summary>
        /// ISN_RESOLUTION.
        /// </summary>
        [XmlAttribute]
        public long ISN_RESOLUTION { get; set; }
    }

    /// <summary>
    /// Ссылка на Организацию.
    /// </summary>
    [Serializable]
    public class OrganizationRef
    {
        /// <summary>
        /// DUE.
        /// </summary>
        [XmlAttribute]
        public string DUE { get; set; }
    }
}
