using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Identifies this hub to the licensing server without sending its host name: the name is hashed
/// together with the install id.
/// </summary>
public sealed record AlreLioHubFingerprint(string HostnameHash, string Platform, string OsVersion)
{
    public static AlreLioHubFingerprint Build(Guid installId)
    {
        var hostname = Environment.MachineName.Trim().ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{installId:D}:{hostname}"));
        var platform = OperatingSystem.IsLinux() ? "linux"
            : OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "macos"
            : RuntimeInformation.OSDescription;
        return new AlreLioHubFingerprint(Convert.ToHexStringLower(hash), platform, Environment.OSVersion.VersionString);
    }
}
