/*
 * Turns an embedded install script into labeled shell steps. LoadSteps checks the server URL and
 * token, resolves the catalog entry, reads the script resource named after its id, replaces each
 * {{NAME}} placeholder with a deployment value, and only then splits the text into steps, so
 * substituted values end up inside command bodies. FormatManualCommand wraps one parsed root
 * command in sudo sh -c for pasting.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Agent;

/// <summary>
/// Loads, substitutes, and parses agent install playbook scripts from embedded resources.
/// </summary>
public static class AgentInstallPlaybookLoader
{
    /// <summary>
    /// Resource names are this prefix plus id plus ".script", e.g. debian-bookworm gives
    /// AlreLio.Agent.InstallPlaybooks.debian-bookworm.script.
    /// </summary>
    private const string ResourcePrefix = "AlreLio.Agent.InstallPlaybooks.";

    /// <summary>
    /// Only uppercase letters, digits and underscores count as a name, so a lowercase
    /// {{server_url}} is not matched and passes through unchanged.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"\{\{([A-Z0-9_]+)\}\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Renders playbook steps with deployment variables substituted.
    /// </summary>
    public static IReadOnlyList<AgentInstallPlaybookStep> LoadSteps(
        string distributionId,
        AgentAptReleaseChannel releaseChannel,
        string agentPublicServerUrl,
        string enrollmentToken)
    {
        // Both values are checked before the catalog lookup and resource read, so a missing value
        // fails first.
        if (string.IsNullOrWhiteSpace(agentPublicServerUrl))
        {
            throw new ArgumentException("Agent public server URL is required.", nameof(agentPublicServerUrl));
        }

        if (string.IsNullOrWhiteSpace(enrollmentToken))
        {
            throw new ArgumentException("Enrollment token is required.", nameof(enrollmentToken));
        }

        var playbook = AgentInstallPlaybookCatalog.Get(distributionId);
        var raw = ReadEmbeddedScript(playbook.Id);
        var variables = BuildVariables(playbook, releaseChannel, agentPublicServerUrl, enrollmentToken);
        var rendered = Substitute(raw, variables);
        return ParseSteps(rendered);
    }

    /// <summary>
    /// Wraps a root command in <c>sudo sh -c</c> for manual copy/paste.
    /// </summary>
    public static string FormatManualCommand(string rootCommand) =>
        $"sudo sh -c {AgentRemotePrivilege.ShellSingleQuote(rootCommand)}";

    internal static string ReadEmbeddedScript(string playbookId)
    {
        // The id is matched against the safe pattern before it is joined into the resource name.
        if (!AgentProductionInstallConstants.IsValidPlaybookId(playbookId))
        {
            throw new ArgumentException($"Invalid playbook id '{playbookId}'.", nameof(playbookId));
        }

        var assembly = typeof(AgentInstallPlaybookLoader).Assembly;
        var resourceName = ResourcePrefix + playbookId + ".script";
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Install playbook resource '{resourceName}' was not found.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A line starting with "# " (hash and space) opens a step whose label is the rest of the line.
    /// Blank lines are skipped, and every other line is trimmed and joined to the body with "\n".
    /// Example: "# A\nfoo\n  bar\n# B\nbaz" gives ("A", "foo\nbar") and ("B", "baz").
    /// </summary>
    internal static IReadOnlyList<AgentInstallPlaybookStep> ParseSteps(string script)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            throw new ArgumentException("Playbook script is empty.", nameof(script));
        }

        var steps = new List<AgentInstallPlaybookStep>();
        string? pendingLabel = null;
        var body = new StringBuilder();

        // Emits the pending step and resets the buffer; a label followed directly by another label
        // or the end of input throws here.
        void Flush()
        {
            if (pendingLabel is null)
            {
                return;
            }

            var text = body.ToString().Trim();
            if (string.IsNullOrEmpty(text))
            {
                throw new InvalidOperationException($"Playbook step '{pendingLabel}' has no command body.");
            }

            steps.Add(new AgentInstallPlaybookStep(pendingLabel, text));
            pendingLabel = null;
            body.Clear();
        }

        // CRLF is normalized so Windows line endings split the same way as Unix ones.
        foreach (var rawLine in script.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.TrimEnd();

            // Lines are only end-trimmed, so an indented "  # X" or a "#!" line is command text,
            // not a label.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                Flush();
                pendingLabel = line[2..].Trim();
                if (string.IsNullOrEmpty(pendingLabel))
                {
                    throw new InvalidOperationException("Playbook step label must not be empty.");
                }

                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Any non-blank text before the first label is rejected rather than dropped.
            if (pendingLabel is null)
            {
                throw new InvalidOperationException("Playbook command found before a '# Label' line.");
            }

            if (body.Length > 0)
            {
                body.Append('\n');
            }

            body.Append(line.Trim());
        }

        // The last step has no following label to trigger a flush, so it is emitted here.
        Flush();
        if (steps.Count == 0)
        {
            throw new InvalidOperationException("Playbook contains no steps.");
        }

        return steps;
    }

    /// <summary>
    /// An unknown placeholder name throws instead of being left in place.
    /// </summary>
    internal static string Substitute(string script, IReadOnlyDictionary<string, string> variables)
    {
        var result = Placeholder.Replace(script, match =>
        {
            var key = match.Groups[1].Value;
            if (!variables.TryGetValue(key, out var value))
            {
                throw new InvalidOperationException($"Unknown playbook placeholder '{{{{{key}}}}}'.");
            }

            return value;
        });

        // Regex.Replace does not rescan its replacements, so a value that itself contains {{NAME}}
        // survives the pass and is caught here.
        if (Placeholder.IsMatch(result))
        {
            throw new InvalidOperationException("Playbook still contains unsubstituted placeholders.");
        }

        return result;
    }

    /// <summary>
    /// The ordinal comparer matches the case-sensitive placeholder pattern. APT_SUITE is derived
    /// from the codename: bookworm on Testing gives "bookworm-testing", and on Stable gives
    /// "bookworm".
    /// </summary>
    private static Dictionary<string, string> BuildVariables(
        AgentInstallPlaybookInfo info,
        AgentAptReleaseChannel releaseChannel,
        string agentPublicServerUrl,
        string enrollmentToken)
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["APT_SUITE"] = AgentProductionInstallConstants.ResolveAptSuite(info.Codename, releaseChannel),
            ["SERVER_URL"] = agentPublicServerUrl,
            ["ENROLL_TOKEN"] = enrollmentToken,
            ["APT_REPO_BASE_URL"] = AgentProductionInstallConstants.AptRepositoryBaseUrl,
            ["APT_SIGNING_KEY_URL"] = AgentProductionInstallConstants.AptSigningKeyUrl,
            ["APT_KEYRING_PATH"] = AgentProductionInstallConstants.AptKeyringPath,
            ["APT_SOURCES_PATH"] = AgentProductionInstallConstants.AptSourcesListPath,
            ["APT_ARCH"] = AgentProductionInstallConstants.AptDebArchitecture,
            ["APT_COMPONENT"] = AgentProductionInstallConstants.AptComponent,
            ["AGENT_PACKAGE"] = AgentProductionInstallConstants.AgentPackageName,
            ["AGENT_BINARY"] = AgentProductionInstallConstants.AgentBinaryPath,
            ["IDENTITY_PATH"] = AgentProductionInstallConstants.IdentityPath,
            ["CERTIFICATE_STORAGE_PATH"] = AgentProductionInstallConstants.CertificateStoragePath,
        };
    }
}
