/*
 * Builds the readable outcome text for an attribute update result as extension methods. It writes
 * a headline chosen by State and a note when the owner organization is an external executor. For a
 * partial update, or a None state that has errors, it also lists deleted executors, unresolved
 * persons and organizations, and restricted files. HasErrors decides whether a None state means
 * nothing needed updating or the update failed.
 */
using Briraria.Delo.XSD.Email;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Briraria.Delo.Sev.Email;

public static class EmailDocumentUpdateReport
{
    public static string GetReport(this EmailDocumentUpdateResult updateResult)
    {
        var sb = new StringBuilder();
        switch (updateResult.State)
        {
            case EmailDocumentUpdateState.None:
                // For None, HasErrors chooses between the error headline and the text saying no
                // update was needed.
                sb.AppendLine(updateResult.HasErrors() ? "Ошибка в досылке реквизитов." : "Досылка реквизитов не требуется, т.к. значения реквизитов в повторном сообщении или совпадают с текущими значениями из БД, или являются их более ранней редакцией.");
                break;
            case EmailDocumentUpdateState.Full:
                sb.AppendLine("Выполнена полная досылка реквизитов.");
                break;
            case EmailDocumentUpdateState.Partial:
                sb.AppendLine("Выполнена частичная досылка реквизитов.");
                break;
        }

        if (updateResult.OwnerIsExternalExecutor)
        {
            sb.AppendLine("В поручении(ях) присутствует внешний исполнитель – текущая организация.");
        }

        // Details appear only for Partial, or for None with errors, and a Full update shows none.
        if (updateResult.State == EmailDocumentUpdateState.Partial || (updateResult.State == EmailDocumentUpdateState.None && updateResult.HasErrors()))
        {
            if (updateResult.HasDeletedExecutor)
            {
                sb.AppendLine("В поручении(ях) присутствует логически удаленный исполнитель.");
            }

            var officialPersons = updateResult.OfficialPerson?.Select(x => x.GetString());
            if (officialPersons?.Count() > 0)
            {
                sb.
                    AppendLine("Не найдены в справочнике подразделений:").
                    AppendLine(string.Join(", ", officialPersons) + ".");
            }

            // Organization entries are split by whether OfficialPerson is set. Entries without it
            // are listed as missing organizations, and entries with it as missing representatives
            // in the form "person (ShortName)".
            var organizations = updateResult.Organization?.Where(x => x.OfficialPerson == null).Select(x => x.ShortName);
            if (organizations?.Count() > 0)
            {
                sb.
                    AppendLine("Не найдены организации в справочнике Организаций:").
                    AppendLine(string.Join(", ", organizations) + ".");
            }

            var officialPersonsOrgs = updateResult.Organization?.Where(x => x.OfficialPerson != null).Select(x => string.Format("{0} ({1})", x.OfficialPerson.GetString(), x.ShortName));
            if (officialPersonsOrgs?.Count() > 0)
            {
                sb.
                    AppendLine("Не найдены представители организации в справочнике Организаций:").
                    AppendLine(string.Join(", ", officialPersonsOrgs) + ".");
            }
            if (updateResult.FileConfidentional.Count > 0)
            {
                var message = string.Format("Не может быть выполнена досылка файла с ограничительным грифом доступа в РК с неограничительным грифом доступа ({0} шт.)", updateResult.FileConfidentional.Count);
                sb.AppendLine(message);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// True only when State is None and at least one of the four lists has entries. A null list
    /// counts as empty, and HasDeletedExecutor is not considered.
    /// </summary>
    public static bool HasErrors(this EmailDocumentUpdateResult updateResult)
    {
        return updateResult.State == EmailDocumentUpdateState.None && (
            updateResult.OfficialPerson?.Count > 0 ||
            updateResult.NotDeletedExecutors?.Count > 0 ||
            updateResult.Organization?.Count > 0 ||
            updateResult.FileConfidentional?.Count > 0);
    }

    /// <summary>
    /// Joins department, name and post with " - " and skips empty parts, so department "Sales", no
    /// name and post "Head" give "Sales - Head".
    /// </summary>
    private static string GetString(this OfficialPersonType person)
    {
        var result = new List<string>();
        if (!string.IsNullOrEmpty(person.Official.Department))
        {
            result.Add(person.Official.Department);
        }
        if (!string.IsNullOrEmpty(person.Name))
        {
            result.Add(person.Name);
        }
        if (!string.IsNullOrEmpty(person.Official.Post))
        {
            result.Add(person.Official.Post);
        }

        return string.Join(" - ", result);
    }
}
