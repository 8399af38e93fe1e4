// Stand-in for the host program's platform API: files a user has put aside for the exchange.
using System.IO;

namespace Briraria.Delo96.Api.Sev
{
    /// <summary>Hands out a file put aside at a path: a read stream of it, which removes the file
    /// once closed when asked to.</summary>
    public class FdulzHelper
    {
        public static FdulzHelper Factory() => new FdulzHelper();

        public Stream PopFile(string path, bool remove) =>
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, remove ? FileOptions.DeleteOnClose : FileOptions.None);
    }
}
