using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Agent;

/// <summary>
/// Renders copy-paste enrollment commands from <c>InstallPlaybooks/&lt;distribution&gt;.script</c>.
/// Each command is wrapped in <c>sudo sh -c</c> for the target Debian host.
/// </summary>
public static class AgentEnrollmentCommandBuilder
{
    public sealed record EnrollmentCommandStep(string Label, string Command);

    public sealed record EnrollmentCommandBundle(
        string AptDistributionHint,
        IReadOnlyList<EnrollmentCommandStep> Steps);

    public static EnrollmentCommandBundle Build(
        string distributionId,
        AgentAptReleaseChannel releaseChannel,
        string agentPublicServerUrl,
        string enrollmentToken)
    {
        // Validates the server URL and token, resolves the playbook and renders it; every failure
        // surfaces here as an exception before any command text is built.
        var playbookSteps = AgentInstallPlaybookLoader.LoadSteps(
            distributionId,
            releaseChannel,
            agentPublicServerUrl,
            enrollmentToken);

        // Each step keeps its playbook order and label; only the command body is rewrapped for a
        // non-root operator.
        var steps = playbookSteps
            .Select(s => new EnrollmentCommandStep(
                s.Label,
                AgentInstallPlaybookLoader.FormatManualCommand(s.RootCommand)))
            .ToList();

        // The hint uses the id as passed, not the normalized id from the catalog, so callers
        // should pass the result of ParseDistributionId.
        var aptDistributionHint = AgentProductionInstallConstants.AptDistributionHint(
            distributionId,
            releaseChannel);

        return new EnrollmentCommandBundle(aptDistributionHint, steps);
    }

    /// <summary>
    /// Parses an APT release channel name; an empty value means stable.
    /// </summary>
    public static AgentAptReleaseChannel ParseReleaseChannel(string? releaseChannel) =>
        (releaseChannel ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "stable" => AgentAptReleaseChannel.Stable,
            "testing" => AgentAptReleaseChannel.Testing,
            _ => throw new ArgumentException("release_channel must be stable or testing."),
        };

    /// <summary>
    /// Gets a normalized playbook id from the catalog.
    /// </summary>
    public static string ParseDistributionId(string? distribution)
    {
        // Whitespace is rejected here so the caller gets "required" instead of the catalog's
        // "unknown distribution" message.
        if (string.IsNullOrWhiteSpace(distribution))
        {
            throw new ArgumentException("distribution is required.");
        }

        // Trims and lowercases via the catalog, so " Debian-Bookworm " returns "debian-bookworm";
        // unknown ids throw ArgumentException.
        return AgentInstallPlaybookCatalog.Get(distribution).Id;
    }
}
