using System;

namespace Briraria.Delo.Sev.Email;

/// <summary>
/// Member order fixes the underlying values, None being zero and therefore the default.
/// </summary>
[Serializable]
public enum EmailDocumentUpdateState
{
   /// <summary>
   /// Документ не передан
   /// </summary>
   None,
   /// <summary>
   /// Документ был передан целиком
   /// </summary>
   Full,
   /// <summary>
   /// Документ был передан частично (изменение только электронной части, отдельные поля)
   /// </summary>
   Partial,
}
