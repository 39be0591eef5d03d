/*
 * Models the agent's client settings and rewrites its line-based config file during enrollment.
 * ClientConfig carries global values plus per-certificate rules, and can take the mesh switch from
 * environment variables. ClientConfigEnrollmentPatcher edits the file text directly. It walks the
 * lines, strips # comments to find each directive's first word, copies <Certificate ...> blocks
 * through untouched, and changes only top-level directives. Both of its entry points build a new
 * list of lines and hand it to WriteAtomically, which writes a temporary sibling file and moves it
 * over the target.
 */
using System.Text.RegularExpressions;

namespace AlreLio.Shared.Configuration;

public class ClientConfig
{
    public string ServerUrl { get; set; } = null!;
    public string IdentityPath { get; set; } = null!;
    public string CertificateStoragePath { get; set; } = null!;
    public string IdentityInstallSecretPath { get; set; } = null!;
    public string? PostHookScript { get; set; }
    public string? EnrollmentToken { get; set; }
    public int? IdentityRenewBeforeDays { get; set; }
    public int? IdentityKeyRotationDays { get; set; }
    public List<string>? DefaultDownloadTypes { get; set; }
    /// <summary>
    /// Starts as an empty list, though the nullable type still lets null be assigned.
    /// </summary>
    public List<ClientCertificateRule>? CertificateRules { get; set; } = new();
    public bool AtlasMeshEnabled { get; set; } = false;

    /// <summary>
    /// Alias that reads and writes AtlasMeshEnabled, so setting either name affects both.
    /// </summary>
    [Obsolete("Use AtlasMeshEnabled.")]
    public bool ReachabilityMeshEnabled
    {
        get => AtlasMeshEnabled;
        set => AtlasMeshEnabled = value;
    }

    /// <summary>
    /// ATLAS_MESH_ENABLED takes priority. When it is non-blank it is parsed and the method returns,
    /// so REACHABILITY_MESH_ENABLED is then ignored without a warning. The legacy variable is read,
    /// with a deprecation notice on stderr, only when the new one is blank or unset. When neither
    /// is set, AtlasMeshEnabled keeps its current value. An unparsable value throws FormatException
    /// and leaves the property unchanged.
    /// </summary>
    public void ApplyEnvironmentOverrides()
    {
        var atlasMesh = Environment.GetEnvironmentVariable("ATLAS_MESH_ENABLED");
        if (!string.IsNullOrWhiteSpace(atlasMesh))
        {
            AtlasMeshEnabled = ParseEnvironmentBool(atlasMesh, "ATLAS_MESH_ENABLED");
            return;
        }

        var legacyMesh = Environment.GetEnvironmentVariable("REACHABILITY_MESH_ENABLED");
        if (!string.IsNullOrWhiteSpace(legacyMesh))
        {
            Console.Error.WriteLine("[agent] REACHABILITY_MESH_ENABLED is deprecated; use ATLAS_MESH_ENABLED.");
            AtlasMeshEnabled = ParseEnvironmentBool(legacyMesh, "REACHABILITY_MESH_ENABLED");
        }
    }

    /// <summary>
    /// Trims and lower-cases with the invariant culture before matching, so ' Yes ' gives true and
    /// 'OFF' gives false. Any other text, such as '2', throws FormatException quoting the untrimmed
    /// value.
    /// </summary>
    private static bool ParseEnvironmentBool(string value, string variableName) =>
        value.Trim().ToLowerInvariant() switch
        {
            "true" or "1" or "yes" or "on" => true,
            "false" or "0" or "no" or "off" => false,
            _ => throw new FormatException($"{variableName} must be true or false (got '{value}')."),
        };
    public string? PublicEgressProbeUrl { get; set; }
    public string? KeyCustody { get; set; }
    public string? TpmPkcs11Module { get; set; }
    public string? TpmPkcs11Store { get; set; }
    public string? TpmTokenLabel { get; set; }
    public int? TpmCapacityWarnFreePercent { get; set; }
}

public sealed class ClientCertificateRule
{
    public required string PrimaryDNSName { get; init; }
    public bool Requested { get; set; }
    public string? StoragePath { get; set; }
    public List<string>? DownloadTypes { get; set; }
    public string? PostHookScript { get; set; }
    public string? KeySource { get; set; }
    public string? KeyAlgorithm { get; set; }
    public string? SubjectCommonName { get; set; }
    public string? Organization { get; set; }
    public string? OrganizationalUnit { get; set; }
    public string? Locality { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    /// <summary>
    /// Keys are compared ignoring case, so 'Cert' and 'cert' address the same entry and cannot both
    /// be stored.
    /// </summary>
    public Dictionary<string, string> FileNames { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string? KeyCustody { get; set; }
    public string? TpmObjectLabel { get; set; }
}

public static class ClientConfigEnrollmentPatcher
{
    /// <summary>
    /// ServerUrl, IdentityPath and CertificateStoragePath must be non-blank, or Apply throws. A
    /// null or blank KeyCustody leaves any existing KeyCustody lines as they are and adds none.
    /// </summary>
    public sealed record EnrollmentPatch(
        string ServerUrl,
        string IdentityPath,
        string CertificateStoragePath,
        string? KeyCustody = null);

    public const string DefaultConfigPath = "/etc/alrelio/agent.conf";

    /// <summary>
    /// Starts a block only when '&lt;Certificate' is followed by whitespace, as in '&lt;Certificate
    /// name&gt;'; a bare '&lt;Certificate&gt;' is not treated as a block opener.
    /// </summary>
    private static readonly Regex CertificateStartRegex = new(
        @"^\s*<Certificate\s+",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The closing tag must be alone on the comment-stripped line, though whitespace is allowed
    /// inside it, as in '&lt;/Certificate &gt;'.
    /// </summary>
    private static readonly Regex CertificateEndRegex = new(
        @"^\s*</Certificate\s*>\s*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Drops every top-level EnrollmentToken line, duplicates included, and keeps all other lines
    /// exactly as read. It returns false without writing when the file is missing or holds no such
    /// line. A token inside a certificate block is kept, because block lines are copied before any
    /// directive parsing.
    /// </summary>
    public static bool RemoveEnrollmentToken(string configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath))
        {
            throw new ArgumentException("Config path is required.", nameof(configPath));
        }

        var path = Path.GetFullPath(configPath.Trim());
        if (!File.Exists(path))
        {
            return false;
        }

        var original = File.ReadAllLines(path).ToList();
        var lines = new List<string>(original.Count);
        var inCertificate = false;
        var removed = false;

        foreach (var raw in original)
        {
            // Matching uses the comment-stripped, trimmed text, but the line that is kept is the
            // raw one, so comments and indentation survive.
            var logicalLine = StripComment(raw).Trim();
            if (!inCertificate && CertificateStartRegex.IsMatch(logicalLine))
            {
                inCertificate = true;
                lines.Add(raw);
                continue;
            }

            if (inCertificate)
            {
                lines.Add(raw);
                if (CertificateEndRegex.IsMatch(logicalLine))
                {
                    inCertificate = false;
                }

                continue;
            }

            // The key comparison ignores case, so 'enrollmenttoken x' is removed too.
            if (TryParseGlobalDirective(logicalLine, out var key)
                && key.Equals("EnrollmentToken", StringComparison.OrdinalIgnoreCase))
            {
                removed = true;
                continue;
            }

            lines.Add(raw);
        }

        if (!removed)
        {
            return false;
        }

        WriteAtomically(path, lines);
        return true;
    }

    /// <summary>
    /// Sets ServerUrl, IdentityPath, CertificateStoragePath and, when supplied, KeyCustody. It
    /// always deletes EnrollmentToken, and creates the file and its directory if they are absent.
    /// Existing top-level occurrences are replaced in place, every duplicate included. Keys not
    /// found are inserted before the first certificate block so they stay in the global section, or
    /// appended when the file has no block.
    /// </summary>
    public static void Apply(string configPath, EnrollmentPatch patch)
    {
        if (string.IsNullOrWhiteSpace(configPath))
        {
            throw new ArgumentException("Config path is required.", nameof(configPath));
        }

        ArgumentNullException.ThrowIfNull(patch);
        if (string.IsNullOrWhiteSpace(patch.ServerUrl))
        {
            throw new ArgumentException("ServerUrl is required.", nameof(patch));
        }

        if (string.IsNullOrWhiteSpace(patch.IdentityPath))
        {
            throw new ArgumentException("IdentityPath is required.", nameof(patch));
        }

        if (string.IsNullOrWhiteSpace(patch.CertificateStoragePath))
        {
            throw new ArgumentException("CertificateStoragePath is required.", nameof(patch));
        }

        var path = Path.GetFullPath(configPath.Trim());
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // Lets WriteAtomically create its temporary file beside the target when the config
            // directory does not exist yet.
            Directory.CreateDirectory(directory);
        }

        var original = File.Exists(path)
            ? File.ReadAllLines(path).ToList()
            : [];

        var lines = new List<string>(original.Count + 8);
        var inCertificate = false;
        // An index into the output list rather than the input, because dropped EnrollmentToken
        // lines shift positions. A value of -1 means no certificate block has been seen.
        var preambleBoundaryIndex = -1;
        var updatedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < original.Count; index++)
        {
            var raw = original[index];
            var logicalLine = StripComment(raw).Trim();

            if (!inCertificate && CertificateStartRegex.IsMatch(logicalLine))
            {
                // Only the first block sets the boundary, so missing directives go above all
                // blocks.
                if (preambleBoundaryIndex < 0)
                {
                    preambleBoundaryIndex = lines.Count;
                }

                inCertificate = true;
                lines.Add(raw);
                continue;
            }

            if (inCertificate)
            {
                lines.Add(raw);
                if (CertificateEndRegex.IsMatch(logicalLine))
                {
                    inCertificate = false;
                }

                continue;
            }

            if (TryParseGlobalDirective(logicalLine, out var key))
            {
                if (key.Equals("EnrollmentToken", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The replacement uses the canonical spelling of the key and discards any trailing
                // comment on that line; for example, 'serverurl A/ # old' becomes 'ServerUrl A'.
                if (TryGetPatchValue(patch, key, out var value))
                {
                    lines.Add($"{CanonicalKey(key)} {value}");
                    // Stored with the file's spelling. The set compares ignoring case, so
                    // BuildMissingLines still sees 'ServerUrl' as present.
                    updatedKeys.Add(key);
                    continue;
                }

                if (key.Equals("KeyCustody", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(patch.KeyCustody))
                {
                    lines.Add($"KeyCustody {patch.KeyCustody.Trim()}");
                    updatedKeys.Add(key);
                    continue;
                }
            }

            lines.Add(raw);
        }

        // With no certificate block, the missing directives land after everything else, trailing
        // comment lines included.
        var insertAt = preambleBoundaryIndex >= 0 ? preambleBoundaryIndex : lines.Count;
        var missingLines = BuildMissingLines(patch, updatedKeys);
        if (missingLines.Count > 0)
        {
            lines.InsertRange(insertAt, missingLines);
        }

        WriteAtomically(path, lines);
    }

    /// <summary>
    /// Emits a line, in a fixed order, for each of the three required directives, and for
    /// KeyCustody when supplied, that was not already rewritten in place.
    /// </summary>
    private static List<string> BuildMissingLines(EnrollmentPatch patch, HashSet<string> updated)
    {
        var additions = new List<string>();
        AppendIfMissing(additions, updated, "ServerUrl", patch.ServerUrl);
        AppendIfMissing(additions, updated, "IdentityPath", patch.IdentityPath);
        AppendIfMissing(additions, updated, "CertificateStoragePath", patch.CertificateStoragePath);
        if (!string.IsNullOrWhiteSpace(patch.KeyCustody))
        {
            AppendIfMissing(additions, updated, "KeyCustody", patch.KeyCustody.Trim());
        }

        return additions;
    }

    private static void AppendIfMissing(List<string> lines, HashSet<string> updated, string key, string value)
    {
        if (updated.Contains(key))
        {
            return;
        }

        lines.Add($"{key} {value}");
    }

    /// <summary>
    /// Supplies the replacement value for a managed key. ServerUrl loses all trailing slashes
    /// ('A//' becomes 'A'), and the two paths pass through unchanged. KeyCustody is trimmed and
    /// offered only when non-blank, so otherwise an existing KeyCustody line is left alone.
    /// </summary>
    private static bool TryGetPatchValue(EnrollmentPatch patch, string key, out string value)
    {
        if (key.Equals("ServerUrl", StringComparison.OrdinalIgnoreCase))
        {
            value = patch.ServerUrl.TrimEnd('/');
            return true;
        }

        if (key.Equals("IdentityPath", StringComparison.OrdinalIgnoreCase))
        {
            value = patch.IdentityPath;
            return true;
        }

        if (key.Equals("CertificateStoragePath", StringComparison.OrdinalIgnoreCase))
        {
            value = patch.CertificateStoragePath;
            return true;
        }

        if (key.Equals("KeyCustody", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(patch.KeyCustody))
        {
            value = patch.KeyCustody.Trim();
            return true;
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Maps any casing of the four managed keys to a single spelling; any other key passes through
    /// unchanged.
    /// </summary>
    private static string CanonicalKey(string key) =>
        key.ToLowerInvariant() switch
        {
            "serverurl" => "ServerUrl",
            "identitypath" => "IdentityPath",
            "certificatestoragepath" => "CertificateStoragePath",
            "keycustody" => "KeyCustody",
            _ => key,
        };

    /// <summary>
    /// Takes the first whitespace-delimited token of an already trimmed, comment-free line as the
    /// key. Any non-blank line yields one, including a tag such as '&lt;/Certificate&gt;' found
    /// outside a block, so callers decide which keys matter.
    /// </summary>
    private static bool TryParseGlobalDirective(string logicalLine, out string key)
    {
        key = "";
        if (string.IsNullOrWhiteSpace(logicalLine))
        {
            return false;
        }

        var index = 0;
        while (index < logicalLine.Length && !char.IsWhiteSpace(logicalLine[index]))
        {
            index++;
        }

        if (index == 0)
        {
            return false;
        }

        key = logicalLine[..index];
        return true;
    }

    /// <summary>
    /// Cuts the line at the first '#' outside double quotes, with each quote toggling the state;
    /// 'Path "a#b" # note' therefore keeps 'Path "a#b" '.
    /// </summary>
    private static string StripComment(string line)
    {
        var inQuotes = false;
        for (var index = 0; index < line.Length; index++)
        {
            if (line[index] == '"')
            {
                inQuotes = !inQuotes;
            }

            if (line[index] == '#' && !inQuotes)
            {
                return line[..index];
            }
        }

        return line;
    }

    /// <summary>
    /// Writes to a hidden temporary file in the target's directory, then moves it over the target,
    /// so the target is replaced by a single move instead of being rewritten in place. Lines are
    /// joined with '\n' and end with a newline, whatever line endings the original used; an empty
    /// list produces an empty file. On any failure the temporary file is removed and the exception
    /// is rethrown.
    /// </summary>
    private static void WriteAtomically(string path, IReadOnlyList<string> lines)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory))
        {
            throw new InvalidOperationException("Could not resolve config file directory.");
        }

        var tempPath = Path.Combine(directory, $".{Path.GetFileName(path)}.enroll-{Guid.NewGuid():N}");
        try
        {
            var content = lines.Count == 0
                ? ""
                : string.Join('\n', lines) + "\n";
            File.WriteAllText(tempPath, content, System.Text.Encoding.UTF8);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            throw;
        }
    }
}
