using System;
using System.IO;
using Briraria.Delo.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sev.Tests
{
    /// <summary>Each test starts from a fresh copy of the sample data folder, in a folder of its
    /// own, with the exchange directory made.</summary>
    static class Data
    {
        public static string Load(string name = "org-a.xml")
        {
            string dir = Path.Combine(Path.GetTempPath(), "sev-tests", Guid.NewGuid().ToString("N"));
            string source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(dir, "var-a", "share", "Sev"));
            Directory.CreateDirectory(Path.Combine(dir, "var-b", "share", "Sev"));
            Store.Current = Store.Load(Path.Combine(dir, name));
            return dir;
        }
    }
}
