using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD.Rule
{
    /// <summary>
    /// Настройки параметров проекта передаваемого документа.
    /// </summary>
    [Serializable]
    public class SendProjectOptions
    {
        /// <summary>
        /// The constructor fills every sub-option so a freshly created or deserialized rule never
        /// holds null branches; XmlSerializer keeps these defaults for any element missing from the
        /// input.
        /// </summary>
        public SendProjectOptions()
        {
            // Links are the one branch off by default; everything else below is included unless
            // the XML says otherwise.
            Link = new SendLinkOptions { Include = LinkInclude.None };
            Access = new BooleanInclude { Include = true };
            Rubric = new BooleanInclude { Include = true };
            Addressee = new BooleanInclude { Include = true };
            AdditionalField = new BooleanInclude { Include = true };
            // Only the first responsible executor is sent unless configured otherwise.
            Executor = new Includable<ProjectExecutorInclude> { Include = ProjectExecutorInclude.First };
            Term = new Includable<TermInclude> { Include = TermInclude.Direction };
            // FileOptions holds the filters for project files, while File below decides whether
            // file information is sent at all.
            FileOptions = new SendProjectFileOptions();
            File = new BooleanInclude { Include = true };
            Visa = new SendVisaOptions();
            Sign = new SendSignOptions();
        }

        /// <summary>
        /// Связи документа.
        /// </summary>
        public SendLinkOptions Link { get; set; }

        /// <summary>
        /// Список ФИО с правами.
        /// </summary>
        public BooleanInclude Access { get; set; }

        /// <summary>
        /// Передавать ли информацию о рубриках.
        /// </summary>
        public BooleanInclude Rubric { get; set; }

        /// <summary>
        /// Список ФИО адресатов документа. Адресат может быть как "групповой", так и "индивидуальный".
        /// </summary>
        public BooleanInclude Addressee { get; set; }

        /// <summary>
        /// Дополнительное поле.
        /// </summary>
        public BooleanInclude AdditionalField { get; set; }

        /// <summary>
        /// Ответственный исполнитель в документе.
        /// </summary>
        public Includable<ProjectExecutorInclude> Executor { get; set; }

        /// <summary>
        /// Передавать ли информацию о сроках исполнения документа.
        /// </summary>
        public Includable<TermInclude> Term { get; set; }

        /// <summary>
        /// Файлы проекта документа.
        /// </summary>
        public SendProjectFileOptions FileOptions { get; set; }

        /// <summary>
        /// Передавать ли информацию о файлах проекта документа.
        /// </summary>
        public BooleanInclude File { get; set; }

        /// <summary>
        /// Визы (необходимые согласования).
        /// </summary>
        public SendVisaOptions Visa { get; set; }

        /// <summary>
        /// Подписи.
        /// </summary>
        public SendSignOptions Sign { get; set; }

    }
}
