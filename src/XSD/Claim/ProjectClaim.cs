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
    public class ProjectClaim
    {
        /// <summary>
        /// CompleteVisaSignList is not created here and stays null until assigned.
        /// </summary>
        public ProjectClaim()
        {
            VisaSignList = new List<VisaSign>();
            RefFileList = new List<RefFile>();
            RefLinkList = new List<RefLink>();
        }

        /// <summary>
        /// Проекта.
        /// </summary>
        public PrjRc PrjRc { get; set; }

        /// <summary>
        /// Отправляемые необходимые согласования.
        /// </summary>
        public List<VisaSign> VisaSignList { get; set; }

        /// <summary>
        /// Отправляемые подписи.
        /// </summary>
        public List<VisaSign> CompleteVisaSignList { get; set; }

        /// <summary>
        /// Файлы подлежащие отправке.
        /// </summary>
        public List<RefFile> RefFileList { get; set; }

        /// <summary>
        /// Связи проекта.
        /// </summary>
        public List<RefLink> RefLinkList { get; set; }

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
        public SendProjectRuleConfig Config { get; set; }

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
    /// Проект.
    /// </summary>
    [Serializable]
    public class PrjRc
    {
        /// <summary>
        /// ISN_PRJ.
        /// </summary>
        [XmlAttribute]
        public long ISN_PRJ { get; set; }
    }

    /// <summary>
    /// One approval or signature record of a project, referenced by its key.
    /// </summary>
    [Serializable]
    public class VisaSign
    {
        /// <summary>
        /// PRJ_VISA_SIGN.
        /// </summary>
        [XmlAttribute]
        public long ISN_PRJ_VISA_SIGN { get; set; }
    }
}
