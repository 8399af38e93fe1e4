/*
 * Checks whether a file name ends with one of the extensions in a comma-separated list, ignoring
 * case. A null, empty or all-blank list accepts every name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Delo.Sev.Service
{
  internal class FileExtFilter
  {
    private static char[] COMMA = new char[] { ',' };
    private static char[] DOT_AND_SPACE = new char[] { '.', ' ' };

    private IEnumerable<string> _extList;
    private bool _extListEmpty;

    public static IEnumerable<string> ParseExtensionList(string extensions)
    {
      if (String.IsNullOrEmpty(extensions))
        return Enumerable.Empty<string>();

      // Dots and spaces are trimmed from each entry, so " .PDF, doc," yields PDF and doc, and
      // blank entries are dropped. Select and Where are deferred, so the trimming runs again on
      // each enumeration.
      return extensions.Split(COMMA)
        .Select(s => s.Trim(DOT_AND_SPACE))
        .Where(s => !String.IsNullOrEmpty(s));
    }

    public FileExtFilter(string extensions)
    {
      _extList = ParseExtensionList(extensions);
      _extListEmpty = _extList.Count() == 0;
    }

    public bool IsValidExt(string fileName)
    {
      // A dot is added before each extension, so "a.Pdf" matches pdf but "notapdf" does not.
      return _extListEmpty || 
        _extList.FirstOrDefault(ext => fileName.EndsWith(
          "." + ext, StringComparison.InvariantCultureIgnoreCase)) != null;
    }
  }
}
