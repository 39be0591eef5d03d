namespace AlreLio.Shared.Configuration;

/// <summary>
/// Shared path resolution for saving the alrelio CA from enrollment.
/// </summary>
public static class AgentTrustCaPaths
{
    public static string ResolveTrustCaPath(ClientConfig config) =>
        AgentIdentityPathResolver.ResolveTrustCaPath(config);

    /// <summary>
    /// The CA file is placed next to the issued certificate: "certs/agent.crt" gives
    /// "certs/alrelio-ca.crt".
    /// </summary>
    public static string DefaultCaOutPath(string certOutPath)
    {
        if (string.IsNullOrWhiteSpace(certOutPath))
        {
            throw new ArgumentException("certOutPath is required.", nameof(certOutPath));
        }

        var dir = Path.GetDirectoryName(certOutPath);
        // A bare file name has no directory part, so the current directory is used.
        if (string.IsNullOrEmpty(dir))
        {
            dir = ".";
        }

        return Path.Combine(dir, "alrelio-ca.crt");
    }
}
