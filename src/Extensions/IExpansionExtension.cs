using Briraria.Delo.Sev.XSD;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Extensions
{
   /// <summary>
   /// Интерфейс расширений функционала библиотеки интеграции
   /// </summary>
    public interface IExpansionExtension
   {
      /// <summary>
      /// Добавление данных документа из Delo96 в паспорт входящего и исходящего документов
      /// </summary>
      /// <param name="passport"></param>
      /// <param name="document"></param>
      void FillDocument(DocumentInfo passport, DOC_RC_Entity document);
      /// <summary>
      /// Добавление данных документа из Delo96 в паспорт внутреннего документа
      /// </summary>
      /// <param name="report"></param>
      /// <param name="document"></param>
      void FillDocument(ReportInfo report, DOC_RC_Entity document);
      /// <summary>
      /// Добавление данных проекта из Delo96 в паспорт входящего и исходящего документов
      /// </summary>
      /// <param name="passport"></param>
      /// <param name="project"></param>
      void FillProject(DocumentInfo passport, PRJ_RC_Entity project);
      /// <summary>
      /// Добавление данных проекта из Delo96 в паспорт внутреннего документа
      /// </summary>
      /// <param name="report"></param>
      /// <param name="project"></param>
      void FillProject(ReportInfo report, PRJ_RC_Entity project);
       /// <summary>
       /// Заполняем паспорт документа значением из экземпляра документа Delo96
       /// </summary>
       /// <param name="passport"></param>
       /// <param name="document"></param>
       void FillPassport(DocumentInfo passport, DOC_RC_Entity document);
       /// <summary>
       /// Заполняем паспорт документа значением из экземпляра проекта Delo96
       /// </summary>
       /// <param name="passport"></param>
       /// <param name="project"></param>
       void FillPassport(DocumentInfo passport, PRJ_RC_Entity project);
       /// <summary>
       /// Заполняем паспорт внутреннего документа значением из экземпляра документа Delo96
       /// </summary>
       /// <param name="passport"></param>
       /// <param name="document"></param>
       void FillPassport(ReportInfo passport, DOC_RC_Entity document);
       /// <summary>
       /// Заполняем паспорт внутреннего документа значением из экземпляра проекта Delo96
       /// </summary>
       /// <param name="passport"></param>
       /// <param name="project"></param>
       void FillPassport(ReportInfo passport, PRJ_RC_Entity project);
       /// <summary>
       /// Добавление адресата проекта из Delo96 в паспорт исходящего документа
       /// </summary>
       /// <param name="addressee"></param>
       /// <param name="refSend"></param>
       void FillProjectAddressee(DocumentInfo passport, Addressee addressee, PRJ_REF_SEND_Entity refSend);
   }

}
