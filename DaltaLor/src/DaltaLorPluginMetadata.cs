/*
 * Holds the plugin's version string as a compile-time constant.
 */
namespace DaltaLor;

internal static class DaltaLorPluginMetadata
{
    /// <summary>
    /// Being const, this value is copied into any assembly that reads it when that assembly is
    /// compiled.
    /// </summary>
    public const string Version = "2.40.2";
}
