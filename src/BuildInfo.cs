/*
 * Holds the mod's version string as a compile-time constant.
 */
namespace HoloAmmo;

internal static class BuildInfo
{
    internal const string Version = "1.3.1";
}
