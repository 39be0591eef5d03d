/*
 * Turns a provisioning script embedded in the assembly into an ordered list of labeled command
 * steps. LoadSteps looks the id up in the catalog and reads the matching resource. It then
 * replaces {{NAME}} placeholders from a fixed variable set and splits the text into steps at "#
 * Label" lines. Each stage throws instead of returning partial output, so a missing resource, an
 * unknown placeholder or a malformed script fails the whole load.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace AlreLio.Agent;

public sealed record CloudHostProvisionPlaybookStep(string Label, string RootCommand);

public static class CloudHostProvisionPlaybookLoader
{
    private const string ResourcePrefix = "AlreLio.Agent.CloudHostProvisionPlaybooks.";

    /// <summary>
    /// Only uppercase letters, digits and underscores count as a name, so text such as {{name}} is
    /// left as it is and is not checked.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"\{\{([A-Z0-9_]+)\}\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Lowercase alphanumeric segments joined by single hyphens: "a-b2" matches, but "-a", "a--b"
    /// and "A.b" do not. This keeps the resource name to the prefix, one id segment and ".script".
    /// </summary>
    private static readonly Regex PlaybookIdPattern = new(
        @"^[a-z0-9]+(?:-[a-z0-9]+)*$",
        RegexOptions.Compiled);

    public static IReadOnlyList<CloudHostProvisionPlaybookStep> LoadSteps(string playbookId)
    {
        var playbook = CloudHostProvisionPlaybookCatalog.Get(playbookId);
        // Uses the id returned by the catalog rather than the caller's string.
        var script = ReadEmbeddedScript(playbook.Id);
        var variables = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MARKER_DIR"] = "/var/lib/alrelio-agent/cloud",
            ["PLAYBOOK_ID"] = playbook.Id,
        };
        // Substitution runs before parsing, so placeholders may also appear in label lines.
        var substituted = Substitute(script, variables);
        return ParseSteps(substituted);
    }

    internal static string ReadEmbeddedScript(string playbookId)
    {
        if (!PlaybookIdPattern.IsMatch(playbookId))
        {
            throw new ArgumentException($"Invalid playbook id '{playbookId}'.", nameof(playbookId));
        }

        var assembly = typeof(CloudHostProvisionPlaybookLoader).Assembly;
        var resourceName = ResourcePrefix + playbookId + ".script";
        // GetManifestResourceStream returns null for an unknown name, which is turned into an
        // exception here.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Cloud Host playbook resource '{resourceName}' was not found.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal static IReadOnlyList<CloudHostProvisionPlaybookStep> ParseSteps(string script)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            throw new ArgumentException("Playbook script is empty.", nameof(script));
        }

        var steps = new List<CloudHostProvisionPlaybookStep>();
        string? currentLabel = null;
        var currentBody = new StringBuilder();

        // Closes the open step. Before the first label it does nothing. A label followed only by
        // blank lines throws.
        void Flush()
        {
            if (currentLabel is null)
            {
                return;
            }

            var body = currentBody.ToString().Trim();
            if (string.IsNullOrEmpty(body))
            {
                throw new InvalidOperationException($"Playbook step '{currentLabel}' has no command body.");
            }

            steps.Add(new CloudHostProvisionPlaybookStep(currentLabel, body));
            currentLabel = null;
            currentBody.Clear();
        }

        // Normalizes CRLF to LF so Windows line endings split the same way.
        foreach (var rawLine in script.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.TrimEnd();
            // Only the start of the line is checked, so "#x" without a space, or "  # x" with
            // leading spaces, is read as a command line.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                Flush();
                currentLabel = line[2..].Trim();
                if (string.IsNullOrEmpty(currentLabel))
                {
                    throw new InvalidOperationException("Playbook step label must not be empty.");
                }

                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (currentLabel is null)
            {
                throw new InvalidOperationException("Playbook command found before a '# Label' line.");
            }

            // Body lines are trimmed and joined with "\n", and blank lines are dropped. For
            // example, "# Setup", "  apt update", "", " apt install x" gives ("Setup", "apt
            // update\napt install x").
            if (currentBody.Length > 0)
            {
                currentBody.Append('\n');
            }

            currentBody.Append(line.Trim());
        }

        Flush();

        if (steps.Count == 0)
        {
            throw new InvalidOperationException("Playbook contains no steps.");
        }

        return steps;
    }

    internal static string Substitute(
        string script,
        IReadOnlyDictionary<string, string> variables)
    {
        var result = Placeholder.Replace(script, match =>
        {
            var name = match.Groups[1].Value;
            if (!variables.TryGetValue(name, out var value))
            {
                throw new InvalidOperationException($"Unknown playbook placeholder '{{{{{name}}}}}'.");
            }

            return value;
        });

        // Replace makes a single pass, so a value that itself contains {{X}} would still be in the
        // result. It is rejected here.
        if (Placeholder.IsMatch(result))
        {
            throw new InvalidOperationException("Playbook still contains unsubstituted placeholders.");
        }

        return result;
    }
}
