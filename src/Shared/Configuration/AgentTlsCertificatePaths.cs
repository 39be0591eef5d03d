namespace AlreLio.Shared.Configuration;

/// <summary>
/// Resolves filesystem paths for the public HTTPS listener (leaf certificate and key).
/// </summary>
public static class AgentTlsCertificatePaths
{
    public static (string CertificatePath, string PrivateKeyPath) Resolve(WebServerConfig webServer, string configDirectory, string? configuredStoragePath)
    {
        // Explicit paths are used only when both are set; one alone is ignored and the
        // storage-root default applies to both.
        if (!string.IsNullOrWhiteSpace(webServer.AgentTlsCertificatePath) && !string.IsNullOrWhiteSpace(webServer.AgentTlsPrivateKeyPath))
        {
            return (Path.GetFullPath(webServer.AgentTlsCertificatePath.Trim()), Path.GetFullPath(webServer.AgentTlsPrivateKeyPath.Trim()));
        }

        // For example, a config directory of /etc/cp with no storage path gives
        // /etc/cp/data/config/agent-tls/server.pem and server.key.
        var root = ResolveStorageRoot(configDirectory, configuredStoragePath);
        var configSubdir = Path.Combine(root, "config", "agent-tls");
        return (Path.Combine(configSubdir, "server.pem"), Path.Combine(configSubdir, "server.key"));
    }

    private static string ResolveStorageRoot(string configDirectory, string? configuredStoragePath)
    {
        // With no storage path configured, the data folder next to alrelio.conf is the root.
        if (string.IsNullOrWhiteSpace(configuredStoragePath))
        {
            return Path.Combine(configDirectory, "data");
        }

        var trimmed = configuredStoragePath.Trim();
        // A relative storage path is taken from the config directory, not the working directory,
        // so "store" under /etc/cp becomes /etc/cp/store.
        return Path.IsPathRooted(trimmed) ? trimmed : Path.GetFullPath(Path.Combine(configDirectory, trimmed));
    }
}
