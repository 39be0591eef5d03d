/*
 * Finds the TPM 2.0 PKCS#11 library and builds a helpful message when it is missing.
 * ResolveModulePath takes a configured path first, then the first candidate that exists on disk,
 * then the first candidate even if it is absent, so callers still need to check the result.
 * Candidates depend on the operating system and process architecture. The install hint reads
 * /etc/os-release to tailor its wording for supported Debian and Ubuntu releases.
 */
using System.Runtime.InteropServices;
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Keys;

public static class TpmPkcs11ModuleLocator
{
    public const string ModuleFileName = "libtpm2_pkcs11.so";

    /// <summary>
    /// Prefer explicit configuration; otherwise pick the first existing candidate path, or the primary default.
    /// </summary>
    public static string ResolveModulePath(ClientConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        if (!string.IsNullOrWhiteSpace(config.TpmPkcs11Module))
        {
            // Trimmed but not checked for existence.
            return config.TpmPkcs11Module.Trim();
        }

        return FindInstalledModulePath() ?? PrimaryCandidatePath();
    }

    public static string? FindInstalledModulePath()
    {
        foreach (var path in CandidatePaths())
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// Order matters because FindInstalledModulePath returns the first hit. On Linux x64 the list
    /// is /usr/lib/x86_64-linux-gnu/pkcs11/, /usr/lib/x86_64-linux-gnu/, /usr/lib/pkcs11/ and
    /// /usr/lib/, each followed by the module file name. Non-Linux systems get only the /usr/lib
    /// entry.
    /// </summary>
    public static IReadOnlyList<string> CandidatePaths()
    {
        var candidates = new List<string>();
        if (OperatingSystem.IsLinux())
        {
            var multiarch = LinuxMultiarchLibDir();
            if (multiarch is not null)
            {
                candidates.Add($"/usr/lib/{multiarch}/pkcs11/{ModuleFileName}");
                candidates.Add($"/usr/lib/{multiarch}/{ModuleFileName}");
            }

            candidates.Add($"/usr/lib/pkcs11/{ModuleFileName}");
        }

        candidates.Add($"/usr/lib/{ModuleFileName}");
        return candidates;
    }

    public static string PrimaryCandidatePath()
    {
        var candidates = CandidatePaths();
        return candidates.Count > 0 ? candidates[0] : $"/usr/lib/{ModuleFileName}";
    }

    public static string FormatModuleNotFoundMessage(string attemptedPath)
    {
        var hint = DescribeInstallHint();
        // The hint carries no trailing period so that it reads straight into "or set
        // TpmPkcs11Module."
        return $"TPM PKCS#11 module not found at {attemptedPath}. {hint} or set TpmPkcs11Module.";
    }

    public static string DescribeInstallHint()
    {
        if (TryReadOsRelease(out var id, out var versionId, out var codename))
        {
            if (id.Equals("debian", StringComparison.OrdinalIgnoreCase)
                && IsDebianBookwormOrNewer(versionId, codename))
            {
                return "Install libtpm2-pkcs11-1 (Debian bookworm or newer)";
            }

            if (id.Equals("ubuntu", StringComparison.OrdinalIgnoreCase)
                && IsUbuntu2204OrNewer(versionId))
            {
                return "Install libtpm2-pkcs11-1 (Ubuntu 22.04 or newer)";
            }
        }

        // This generic hint is used off Linux, when /etc/os-release is missing or has no ID, and
        // for other distributions or older releases.
        return "Install libtpm2-pkcs11-1 (Debian bookworm+, Ubuntu 22.04+)";
    }

    public static string? LinuxMultiarchLibDir()
    {
        // Maps the architecture to its Debian-style multiarch directory. Other architectures
        // return null and get no multiarch candidates.
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x86_64-linux-gnu",
            Architecture.Arm64 => "aarch64-linux-gnu",
            Architecture.Arm => "arm-linux-gnueabihf",
            Architecture.LoongArch64 => "loongarch64-linux-gnu",
            Architecture.RiscV64 => "riscv64-linux-gnu",
            _ => null
        };
    }

    public static bool IsDebianBookwormOrNewer(string? versionId, string? codename)
    {
        if (!string.IsNullOrWhiteSpace(versionId))
        {
            // Only the part before the first dot is parsed, so "12.4" counts as 12 and passes. A
            // non-numeric or older version falls back to the codename check.
            var majorText = versionId.Split('.', StringSplitOptions.None)[0];
            if (int.TryParse(majorText, out var major) && major >= 12)
            {
                return true;
            }
        }

        if (string.IsNullOrWhiteSpace(codename))
        {
            return false;
        }

        // Codenames of bookworm and later releases, including the unstable sid.
        return codename.Equals("bookworm", StringComparison.OrdinalIgnoreCase)
            || codename.Equals("trixie", StringComparison.OrdinalIgnoreCase)
            || codename.Equals("forky", StringComparison.OrdinalIgnoreCase)
            || codename.Equals("sid", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUbuntu2204OrNewer(string? versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId))
        {
            return false;
        }

        // Version.TryParse needs at least major.minor, so "22.04" parses as 22.4 and passes, while
        // a bare "24" fails and returns false.
        if (!Version.TryParse(versionId, out var parsed))
        {
            return false;
        }

        return parsed.Major > 22 || (parsed.Major == 22 && parsed.Minor >= 4);
    }

    private static bool TryReadOsRelease(out string id, out string? versionId, out string? codename)
    {
        id = string.Empty;
        versionId = null;
        codename = null;
        if (!OperatingSystem.IsLinux() || !File.Exists("/etc/os-release"))
        {
            return false;
        }

        // Later duplicate keys overwrite earlier ones, and only keys at the very start of a line
        // match.
        foreach (var line in File.ReadAllLines("/etc/os-release"))
        {
            if (line.StartsWith("ID=", StringComparison.Ordinal))
            {
                id = UnquoteOsReleaseValue(line["ID=".Length..]);
            }
            else if (line.StartsWith("VERSION_ID=", StringComparison.Ordinal))
            {
                versionId = UnquoteOsReleaseValue(line["VERSION_ID=".Length..]);
            }
            else if (line.StartsWith("VERSION_CODENAME=", StringComparison.Ordinal))
            {
                codename = UnquoteOsReleaseValue(line["VERSION_CODENAME=".Length..]);
            }
        }

        // Succeeds only when an ID was found; the version and codename may still be null.
        return !string.IsNullOrWhiteSpace(id);
    }

    private static string UnquoteOsReleaseValue(string raw)
    {
        var trimmed = raw.Trim();
        // Removes one pair of surrounding double quotes, so a quoted ubuntu becomes ubuntu. Single
        // quotes are left in place.
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            return trimmed[1..^1];
        }

        return trimmed;
    }
}
