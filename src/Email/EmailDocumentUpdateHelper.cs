/*
 * Prepares a repeat e-mail message for updating an existing registration card. The constructor
 * loads the target document and stored message, resolves the owner organization from the card ID,
 * validates and deserializes the message passport, and downloads the attachments the passport
 * lists into a new temporary directory. Update then passes all of this state, including the temp
 * directory path, to EmailUpdateMessage.Execute. Dispose deletes that directory, so Update must
 * run before disposal, and a failed construction deletes it before rethrowing.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Utils;
using Briraria.Delo.Xsd.Resources;
using Briraria.Delo.XSD.Email;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.Email;

public class EmailDocumentUpdateHelper : IDisposable
{
    private readonly DOC_RC_Ref _duplicateDocRef;
    private readonly PassportType _mailPassport;
    private readonly DateTime? _receiveDate;
    private readonly ORGANIZ_CL_Ref _ownOrganizRef;
    private readonly int? _messageType;
    private readonly string _receiveParams;
    private readonly long _isnCabinet;

    public void Dispose()
    {
        ClearTemp();
    }

    private string _cardID = string.Empty;
    private string _tempDirectoryPath = string.Empty;// временая директория с файлами сообщения
    public EmailDocumentUpdateHelper(long isnDoc, long isnMessage, string cardID, long isnCabinet, string receiveParams = null)
    {
        // Every failure below, including the explicit not-found errors, reaches the catch and is
        // rethrown wrapped in the file-download error message with the inner exception's full
        // text.
        try
        {
            _duplicateDocRef = new DOC_RC_Ref(isnDoc);
            if (_duplicateDocRef.Entity == null)
            {
                throw AppTrace.Err("Документ не найден. ISN_DOC = {0}", isnDoc);
            }

            var mailMessage = EntityHelper.LoadForEdit(new BUF_MESSAGE_Ref(isnMessage));
            if (mailMessage == null)
            {
                throw AppTrace.Err("Сообщение не найдено. ISN_MESSAGE = {0}", isnMessage);
            }
            _messageType = mailMessage.TYPE_MESSAGE;

            _cardID = cardID;

            AppTrace.Verbose("CARD_ID = {0}", cardID);
            var department = EntityHelper.Load(new DEPARTMENT_Ref(cardID), LoadOptions.Reload);
            var linkedDepartment = ClassifHelper.GetDepartmentLinkFromDepartment(cardID);
            if (linkedDepartment != null)
            {
                AppTrace.Verbose("LINKED_DEPARTMENT_DUE = {0}", linkedDepartment.DUE);
            }

            // The owner organization is required because Update passes its DUE on, so a card ID
            // without one stops construction.
            _ownOrganizRef = ClassifHelper.GetOrganizationLinkFromDepartment(cardID);
            if (_ownOrganizRef == null)
            {
                throw AppTrace.Err("Владелец сообщения не найден. CARD_ID = {0}", cardID);
            }
            AppTrace.Verbose("OWNER_ORGANIZATION.DUE = {0}", _ownOrganizRef.DUE);
            _isnCabinet = isnCabinet;

            _receiveDate = mailMessage.RECEIVE_DATE;
            // The passport is found by a case-insensitive match on the attachment description, so
            // "Passport.XML" also matches, and the first match wins.
            var mailPassportFileRef = mailMessage.REF_FILE_List.FirstOrDefault(rf => string.Compare(rf.DESCRIPTION, "passport.xml", true) == 0);
            if (mailPassportFileRef == null)
            {
                throw AppTrace.Err("Файл паспорта сообщения не найден. ISN_MESSAGE = {0}", isnMessage);
            }

            // The passport is fetched into two separate streams. The first is read as text for
            // schema validation and the second is deserialized, so a passport that fails
            // validation is never deserialized.
            using (var memoryStream = new MemoryStream())
            {
                RefFileHelper.GetContents(mailPassportFileRef, memoryStream);
                memoryStream.Position = 0;
                ValidatePassportFromStream(memoryStream);
            }

            using (var memoryStream = new MemoryStream())
            {
                RefFileHelper.GetContents(mailPassportFileRef, memoryStream);
                memoryStream.Position = 0;
                _mailPassport = XmlSerializationHelper.DeserializeFromStream<PassportType>(memoryStream);
            }

            // Every task whose Kind equals the resolution literal must name an author, and a
            // single missing author rejects the whole message.
            foreach (var task in _mailPassport.Document.Task.Where(r => r.Kind == "Резолюция"))
            {
                if (task.Author == null)
                {
                    throw AppTrace.Err("Не указан автор резолюции. RESOLUTION = {0}", task.TaskText);
                }
            }

            _tempDirectoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(_tempDirectoryPath);
            // Only passport file entries with Type greater than zero are downloaded. Each is
            // matched to a stored attachment by exact, case-sensitive description, and an entry
            // with no match is logged as a warning and skipped rather than failing.
            foreach (var XSDFileDescription in _mailPassport.Expansion.File.Where(f => f.Type > 0))
            {
                var mailFileRef = mailMessage.REF_FILE_List.FirstOrDefault(rf => rf.DESCRIPTION == XSDFileDescription.Name);
                if (mailFileRef == null)
                {
                    AppTrace.Warn("В БД не найден файл сообщения. Name = {0}", XSDFileDescription.Name);
                    continue;
                }

                // The passport's file name must resolve to a path under the temp directory. For
                // example, "..\x.pdf" resolves to the parent of the temp directory and is
                // rejected.
                var path = Path.GetFullPath(Path.Combine(_tempDirectoryPath, XSDFileDescription.Name));
                if (!IsInsideDirectory(path, _tempDirectoryPath))
                {
                    throw AppTrace.Err("Недопустимое имя файла сообщения. Name = {0}", XSDFileDescription.Name);
                }
                RefFileHelper.GetContents(mailFileRef, path);
            }

            _receiveParams = receiveParams;
        }
        catch (Exception ex)
        {
            // Removes any files already downloaded, because Dispose is never reached on an object
            // whose constructor threw.
            ClearTemp();
            throw AppTrace.Err("Ошибка выгрузки файлов сообщения: {0}", ex.ToString());
        }
    }

    /// <summary>
    /// Tests containment by case-insensitive prefix, and the caller passes an already full path.
    /// The trailing separator stops base "/tmp/ab" from matching "/tmp/ab2/f", and the length test
    /// rejects the directory itself ("/tmp/ab/").
    /// </summary>
    private static bool IsInsideDirectory(string fullPath, string directoryPath)
    {
        var basePath = Path.GetFullPath(directoryPath);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            basePath += Path.DirectorySeparatorChar;
        }
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
    }

    /// <summary>
    /// Validates the passport text against the e-mail passport and common schemas, the base
    /// exchange schema and each dated extension schema. A failure throws with the validator's
    /// collected error text.
    /// </summary>
    private void ValidatePassportFromStream(MemoryStream memoryStream)
    {
        var streamReader = new StreamReader(memoryStream);
        var passport = streamReader.ReadToEnd();

        var validator = new XmlValidator();
        validator.Schemas.Add(new KeyValuePair<string, string>(
            EmailSchema.Email_TargetNamespace,
            EmailSchema.Passport));
        validator.Schemas.Add(new KeyValuePair<string, string>(
            EmailSchema.Email_TargetNamespace,
            EmailSchema.Common));
        validator.Schemas.Add(new KeyValuePair<string, string>(
            SchemaV3.SEV_TargetNamespace,
            SchemaV3.CommonInfo));
        validator.Schemas.Add(new KeyValuePair<string, string>(
            SchemaV3.SEV_TargetNamespaceExt2015,
            SchemaV3.SevExt2015));
        validator.Schemas.Add(new KeyValuePair<string, string>(
            SchemaV3.SEV_TargetNamespaceExt2016,
            SchemaV3.SevExt2016));
        validator.Schemas.Add(new KeyValuePair<string, string>(
            SchemaV3.SEV_TargetNamespaceExt2018,
            SchemaV3.SevExt2018));
        validator.Schemas.Add(new KeyValuePair<string, string>(
            SchemaV3.SEV_TargetNamespaceExt2019,
            SchemaV3.SevExt2019));
        validator.Schemas.Add(new KeyValuePair<string, string>(
           SchemaV3.SEV_TargetNamespaceExt2019_2,
           SchemaV3.SevExt2019_2));
        validator.Schemas.Add(new KeyValuePair<string, string>(
           SchemaV3.SEV_TargetNamespaceExt2020,
           SchemaV3.SevExt2020));

        var isValid = validator.Validate(passport);
        if (!isValid)
        {
            throw AppTrace.Err("Ошибка валидации схемы:\n{0}", validator.ErrorsText);
        }
    }
    /// <summary>
    /// Passes the temp directory that holds the downloaded attachments, so this must run before
    /// Dispose removes it.
    /// </summary>
    public EmailDocumentUpdateResult Update()
    {
        return EmailUpdateMessage.Execute(
            _duplicateDocRef,
            _mailPassport,
            _messageType,
            _receiveDate,
            _tempDirectoryPath,
            _ownOrganizRef.DUE,
            _isnCabinet,
            _cardID,
            _receiveParams);
    }

    /// <summary>
    /// The recursive delete is skipped when the path is still empty or the directory is already
    /// gone, so calling this after a failed construction or a second time does nothing.
    /// </summary>
    private void ClearTemp()
    {
        if (!string.IsNullOrEmpty(_tempDirectoryPath) && Directory.Exists(_tempDirectoryPath))
        {
            Directory.Delete(_tempDirectoryPath, true);
        }
    }
}
