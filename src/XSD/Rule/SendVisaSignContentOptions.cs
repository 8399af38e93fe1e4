using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Состав необходимых согласований/подписей.
    /// </summary>
    [Serializable]
    public class SendVisaSignContentOptions
    {
        /// <summary>
        /// Approvals or signatures and their files are both included by default; turning Include
        /// off drops them from the package entirely.
        /// </summary>
        public SendVisaSignContentOptions()
        {
            Include = true;
            File = new BooleanInclude { Include = true };
        }

        /// <summary>
        /// Включать ли необходимые согласования и подписи в пакет, иначе будут исключены.
        /// </summary>
        [XmlAttribute]
        public bool Include { get; set; }        

        /// <summary>
        /// Файлы необходимых согласований и подписей(по умолчанию включаются из проекта).
        /// </summary>
        public BooleanInclude File { get; set; }

    }
}
