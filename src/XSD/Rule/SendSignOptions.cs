/*
 * Controls which project signatures are included and what they carry: by default all signatures
 * are included, with content options created with their own defaults.
 */
using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Подписи.
    /// </summary>
    [Serializable]
    public class SendSignOptions
    {
        public SendSignOptions()
        {
            Include = SignInclude.All;
            Content = new SendVisaSignContentOptions();
        }

        /// <summary>
        /// Включение подписей из проекта.
        /// </summary>
        [XmlAttribute]
        public SignInclude Include { get; set; }

        public SendVisaSignContentOptions Content { get; set; }
    }
}
