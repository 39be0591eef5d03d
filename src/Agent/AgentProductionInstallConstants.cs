using System.Text.RegularExpressions;

using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Agent;

/// <summary>
/// Host paths and identifiers for installing the native Debian <c>alrelio-agent</c> service.
/// </summary>
public static class AgentProductionInstallConstants
{
    /// <summary>Shared apt pool component on the repository.</summary>
    public const string AptComponent = "main";

    /// <summary>Base URL for the apt repository; AGENT_APT_REPOSITORY_BASE_URL replaces the default.</summary>
    public static string AptRepositoryBaseUrl =>
        Environment.GetEnvironmentVariable("AGENT_APT_REPOSITORY_BASE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://apt.nimbus.example";

    /// <summary>Public detached signing key URL (same host as APT).</summary>
    public static string AptSigningKeyUrl => $"{AptRepositoryBaseUrl}/nimbus.asc";

    /// <summary>Armored GPG public key installed under <c>signed-by=</c>.</summary>
    public const string AptKeyringPath = "/usr/share/keyrings/nimbus-archive-keyring.gpg";

    /// <summary>Debian package architecture served by the repository.</summary>
    public const string AptDebArchitecture = "amd64";

    /// <summary>APT sources file written by the remote install bootstrap.</summary>
    public const string AptSourcesListPath = "/etc/apt/sources.list.d/nimbus.list";

    /// <summary>Debian package name installed on supported distributions.</summary>
    public const string AgentPackageName = "alrelio-agent";

    /// <summary>Non-interactive mode for APT and debconf on Debian and Ubuntu.</summary>
    public const string AptNonInteractiveEnv = "DEBIAN_FRONTEND=noninteractive";

    /// <summary>Where the Debian package installs the agent binary.</summary>
    public const string AgentBinaryPath = "/usr/local/alrelio/bin/alrelio-agent";

    /// <summary>Agent config file written before the first systemd start.</summary>
    public const string AgentConfPath = "/etc/alrelio/agent.conf";

    /// <summary>Directory containing issued identity PEMs.</summary>
    public const string IdentityPath = "/var/lib/alrelio-agent/identity";

    /// <summary>Directory watched for uploaded certificate bundles.</summary>
    public const string CertificateStoragePath = "/var/lib/alrelio-agent/keys";

    /// <summary>Client certificate PEM consumed from <see cref="IdentityPath"/>.</summary>
    public static string ClientCertPath => AgentIdentityLayout.AgentCertPath(IdentityPath);

    /// <summary>Trust anchor PEM consumed from <see cref="IdentityPath"/>.</summary>
    public static string TrustCaPath => AgentIdentityLayout.TrustCaPath(IdentityPath);

    /// <summary>Key reference file <c>.ref</c> resolved by the agent host.</summary>
    public static string ClientKeyPath => AgentIdentityLayout.KeyRefPath(IdentityPath);

    /// <summary>Storage path used by the agent on the managed host.</summary>
    public const string StoragePath = CertificateStoragePath;

    /// <summary>
    /// Root shell line that prints a supported deployment playbook id (<c>debian-bookworm</c>, …)
    /// derived from <c>/etc/os-release</c> <c>ID</c> and <c>VERSION_CODENAME</c>.
    /// </summary>
    public const string DetectOsPlaybookIdCommand =
        ". /etc/os-release 2>/dev/null; if [ -n \"$ID\" ] && [ -n \"$VERSION_CODENAME\" ]; then printf '%s-%s\\n' \"$ID\" \"$VERSION_CODENAME\"; fi";

    /// <summary>Playbook ids must stay filesystem-safe.</summary>
    private static readonly Regex SafePlaybookId = new(
        @"^[a-z][a-z0-9]*-[a-z0-9][a-z0-9.-]*$",
        RegexOptions.Compiled);

    /// <summary>Debian codenames must stay filesystem-safe when substituted into apt lines.</summary>
    private static readonly Regex SafeCodename = new(
        @"^[a-z0-9][a-z0-9.-]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Maximum time to open the SSH connection.
    /// </summary>
    public static readonly TimeSpan SshConnectTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets whether a playbook id is safe for paths and API input.
    /// </summary>
    public static bool IsValidPlaybookId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && SafePlaybookId.IsMatch(id.Trim());

    /// <summary>
    /// Gets whether a string is a valid Debian codename for apt source lines.
    /// </summary>
    public static bool IsValidCodename(string? codename) =>
        !string.IsNullOrWhiteSpace(codename) && SafeCodename.IsMatch(codename.Trim());

    /// <summary>
    /// Resolves the apt <c>Suites:</c> value from an OS codename and release channel.
    /// </summary>
    public static string ResolveAptSuite(string codename, AgentAptReleaseChannel channel)
    {
        // The codename ends up in an apt source line, so anything outside lowercase letters,
        // digits, dots and dashes is rejected.
        if (!IsValidCodename(codename))
        {
            throw new ArgumentException("Could not determine a supported OS codename.", nameof(codename));
        }

        // For example, trixie on testing gives "trixie-testing" and on stable gives "trixie".
        return channel == AgentAptReleaseChannel.Testing ? codename + "-testing" : codename;
    }

    /// <summary>
    /// Gets a short label describing the distribution and APT release channel for UI labels.
    /// </summary>
    public static string AptDistributionHint(string distributionId, AgentAptReleaseChannel channel)
    {
        // Any channel other than Testing is labelled stable, matching the suite resolution above.
        return channel == AgentAptReleaseChannel.Testing
            ? distributionId + " (testing)"
            : distributionId + " (stable)";
    }
}
