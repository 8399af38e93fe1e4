using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Визы (необходимые согласования).
    /// </summary>
    [Serializable]
    public class SendVisaOptions
    {
        /// <summary>
        /// By default only primary approvals are included, and their content and files are sent.
        /// </summary>
        public SendVisaOptions()
        {
            Include = VisaInclude.Primary;
            Content = new SendVisaSignContentOptions();
        }

        /// <summary>
        /// Исполняемые согласования при включении виз в узел «Проект», на основании включаемых подузлов проекта.
        /// </summary>
        [XmlAttribute]
        public VisaInclude Include { get; set; }

        /// <summary>
        /// Content is shared in type with signatures, so the same include and file flags apply to
        /// both.
        /// </summary>
        public SendVisaSignContentOptions Content { get; set; }

    }
}
