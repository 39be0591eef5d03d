/*
 * Fixed table of the Debian releases supported for cloud host provisioning, kept apart from the
 * agent install playbooks. Get trims and lowercases the id and throws with the supported list when
 * nothing matches. TryResolvePlaybookId maps an os-release ID and codename pair to an id, or to
 * null.
 */
namespace AlreLio.Agent;

/// <summary>One supported Debian version for cloud host provisioning (separate from agent install).</summary>
public sealed record CloudHostProvisionPlaybookInfo(string Id, string Label, string OsId, string Codename);

/// <summary>Catalogue of Debian playbooks for cloud host provisioning.</summary>
public static class CloudHostProvisionPlaybookCatalog
{
    private static readonly CloudHostProvisionPlaybookInfo[] All =
    [
        new("debian-bookworm", "Debian 12 (bookworm)", "debian", "bookworm"),
        new("debian-trixie", "Debian 13 (trixie)", "debian", "trixie"),
    ];

    public static IReadOnlyList<CloudHostProvisionPlaybookInfo> List() => All;

    public static CloudHostProvisionPlaybookInfo Get(string playbookId)
    {
        // Null becomes empty, so Get(null) throws ArgumentException; " Debian-Bookworm " matches
        // debian-bookworm.
        var id = (playbookId ?? string.Empty).Trim().ToLowerInvariant();
        var found = All.FirstOrDefault(p => p.Id == id);
        if (found is null)
        {
            var supported = string.Join(", ", All.Select(p => p.Id));
            throw new ArgumentException($"Unknown Cloud Host playbook '{playbookId}'. Supported: {supported}.", nameof(playbookId));
        }

        return found;
    }

    /// <summary>
    /// Both parts must be non-blank. For example, DEBIAN with trixie resolves to debian-trixie,
    /// while an unknown pair gives null.
    /// </summary>
    public static string? TryResolvePlaybookId(string? osId, string? osVersionCodename)
    {
        var id = (osId ?? string.Empty).Trim().ToLowerInvariant();
        var codename = (osVersionCodename ?? string.Empty).Trim().ToLowerInvariant();
        if (id.Length == 0 || codename.Length == 0)
            return null;

        return All.FirstOrDefault(p => p.OsId == id && p.Codename == codename)?.Id;
    }
}
