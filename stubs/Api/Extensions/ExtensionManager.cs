// Stand-in for the host program's platform API: the extensions the host has registered.
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Delo96.Api.Extensions
{
    /// <summary>Holds the extension objects the host registered; here none are.</summary>
    public class ExtensionManager
    {
        readonly List<object> _extensions = new List<object>();

        public static ExtensionManager Instance { get; } = new ExtensionManager();

        /// <summary>The registered extensions that implement T, in order of registration.</summary>
        public IEnumerable<T> Get<T>() => _extensions.OfType<T>().ToList();
    }
}
