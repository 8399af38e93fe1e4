using System;
using System.IO;
using Briraria.Delo.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sev.Tests
{
    /// <summary>Each test starts from a fresh copy of a sample data file, in a folder of its own.</summary>
    static class Data
    {
        public static string Load(string name = "org-a.xml")
        {
            string dir = Path.Combine(Path.GetTempPath(), "sev-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), path);
            Store.Current = Store.Load(path);
            return dir;
        }
    }
}
