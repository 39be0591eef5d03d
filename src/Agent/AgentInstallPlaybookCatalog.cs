namespace AlreLio.Agent;

/// <summary>
/// Metadata for a supported Debian install playbook.
/// Must match embedded files under <c>InstallPlaybooks/&lt;id&gt;.script</c>.
/// </summary>
public sealed record AgentInstallPlaybookInfo(string Id, string Label, string Codename);

/// <summary>
/// Catalog of supported install playbooks.
/// </summary>
public static class AgentInstallPlaybookCatalog
{
    /// <summary>
    /// Each Id needs a matching embedded InstallPlaybooks/&lt;Id&gt;.script, and each Codename must
    /// pass the codename check used when building the apt suite.
    /// </summary>
    private static readonly AgentInstallPlaybookInfo[] All =
    [
        new("debian-bookworm", "Debian 12 (bookworm)", "bookworm"),
        new("debian-trixie", "Debian 13 (trixie)", "trixie"),
    ];

    /// <summary>
    /// Gets all playbooks supported by the current Core build.
    /// </summary>
    public static IReadOnlyList<AgentInstallPlaybookInfo> List() => All;

    /// <summary>
    /// Gets playbook metadata by API/CLI id.
    /// </summary>
    public static AgentInstallPlaybookInfo Get(string? distributionId)
    {
        // Lookup is case- and whitespace-insensitive; null is treated as empty and therefore never
        // matches.
        var id = (distributionId ?? string.Empty).Trim().ToLowerInvariant();
        var match = All.FirstOrDefault(p => p.Id == id);
        if (match is null)
        {
            // The error lists every supported id so API and CLI callers can correct their input.
            var supported = string.Join(", ", All.Select(p => p.Id));
            throw new ArgumentException(
                $"Unknown distribution '{distributionId}'. Supported: {supported}.",
                nameof(distributionId));
        }

        return match;
    }

    /// <summary>
    /// Returns true when the playbook id is known to this Core build.
    /// </summary>
    public static bool Exists(string? distributionId)
    {
        // Same normalization as Get, so Exists(x) is true exactly when Get(x) does not throw.
        var id = (distributionId ?? string.Empty).Trim().ToLowerInvariant();
        return All.Any(p => p.Id == id);
    }
}
