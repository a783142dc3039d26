using System.Runtime.InteropServices;

namespace RentaZa.Core;

public static class IstemciPlatform
{
    /// <summary>Örn. "windows-x64".</summary>
    public static string BuMakine()
    {
        var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" : "unknown";
        return os + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    }
}
