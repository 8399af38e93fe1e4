// Stand-in for the host program's platform API: string checks.
namespace Briraria.Delo.Utils
{
    public static class StringHasValue
    {
        /// <summary>The text is neither null nor white space alone.</summary>
        public static bool HasValue(string text) => !string.IsNullOrWhiteSpace(text);
    }
}
