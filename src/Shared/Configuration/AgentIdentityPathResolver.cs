/*
 * Resolves where the agent's identity files live and how soon to renew them, falling back to fixed
 * defaults when a setting is unset, blank or non-positive. Configured paths are returned trimmed.
 * The cert, key reference, trust CA and encrypted key paths are all built by AgentIdentityLayout
 * from the resolved identity directory, so overriding IdentityPath moves all four together.
 */
namespace AlreLio.Shared.Configuration;

public static class AgentIdentityPathResolver
{
    public static string ResolveIdentityPath(ClientConfig config)
    {
        // Whitespace-only values count as unset, so "  " yields the default directory rather than
        // an empty path.
        if (!string.IsNullOrWhiteSpace(config.IdentityPath))
        {
            return config.IdentityPath.Trim();
        }

        return "/var/lib/alrelio-agent/identity";
    }

    public static string ResolveCertificateStoragePath(ClientConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.CertificateStoragePath))
        {
            return config.CertificateStoragePath.Trim();
        }

        return "/var/lib/alrelio-agent/keys";
    }

    public static string ResolveInstallSecretPath(ClientConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.IdentityInstallSecretPath))
        {
            return config.IdentityInstallSecretPath.Trim();
        }

        return "/etc/alrelio/agent-identity.secret";
    }

    public static string ResolveAgentCertPath(ClientConfig config) =>
        AgentIdentityLayout.AgentCertPath(ResolveIdentityPath(config));

    public static string ResolveAgentKeyRefPath(ClientConfig config) =>
        AgentIdentityLayout.KeyRefPath(ResolveIdentityPath(config));

    public static string ResolveTrustCaPath(ClientConfig config) =>
        AgentIdentityLayout.TrustCaPath(ResolveIdentityPath(config));

    public static string ResolveAgentKeyEncPath(ClientConfig config) =>
        AgentIdentityLayout.AgentKeyEncPath(ResolveIdentityPath(config));

    /// <summary>
    /// Null, zero and negative values all fall back, so 0 or -3 gives 7 while 5 stays 5.
    /// </summary>
    public static int ResolveRenewBeforeDays(ClientConfig config) =>
        config.IdentityRenewBeforeDays is > 0 ? config.IdentityRenewBeforeDays.Value : 7;

    public static int ResolveKeyRotationDays(ClientConfig config) =>
        config.IdentityKeyRotationDays is > 0 ? config.IdentityKeyRotationDays.Value : 180;
}
