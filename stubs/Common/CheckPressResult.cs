// Stand-in for the host program's platform API: the answers of a collision dialog.
namespace Briraria.Delo.Common
{
    /// <summary>What a user pressed in a collision dialog; a handler that resolves a collision by
    /// its own rule returns its resolve type instead, which is never Cancel.</summary>
    public static class CheckPressResult
    {
        public const int Cancel = 2;
    }
}
