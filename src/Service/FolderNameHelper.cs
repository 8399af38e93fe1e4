using System;
using System.IO;
using System.Text.RegularExpressions;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Service
{
  internal static class FolderNameHelper
  {
    /// <summary>
    /// Matches any single character that the platform forbids in file names.
    /// </summary>
    private static Regex _regex = new Regex($"[{Regex.Escape(new string(Path.GetInvalidFileNameChars()))}]", RegexOptions.Compiled);

    /// <summary>
    /// Имя папки "Новый документ" для временного импорта вложений 
    /// </summary>
    public static string GetFolderName(DOC_RC_Entity document)
    {
      // The suffix marks urgent documents (CITO equal to 1) in the folder name.
      var highSuffix = document.CITO == 1 ? "_high" : "";
      // The GUID keeps names unique even when FREE_NUM repeats or is empty.
      var name = $"{Guid.NewGuid().ToString()}_{document.FREE_NUM}{highSuffix}";
      return ReplaceInvalidCharacters(name);
    }

    /// <summary>
    /// Имя папки "Новый проект" для временного импорта вложений 
    /// </summary>
    public static string GetFolderName(PRJ_RC_Entity project)
    {
      var name = $"{Guid.NewGuid().ToString()}_{project.FREE_NUM}";
      return ReplaceInvalidCharacters(name);
    }

    private static string ReplaceInvalidCharacters(string name)
    {
      return _regex.Replace(name, "_");
    }
  }
}
