using Microsoft.Extensions.Configuration;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Resolves the HTTPS origin agents embed in configs (<c>--server</c>, install script defaults).
/// Config bundles use <see cref="WebServerConfig.AgentPublicServerUrl"/>. Hosts using <see cref="Hosting.ConfiguredWebServerOptions"/>
/// may set host config <c>"WebServer:AgentPublicServerUrl"</c> to override that directive.
/// </summary>
public static class AgentPublicServerUrlResolver
{
    /// <summary>
    /// Returns null when no host configuration is given or the override is blank, so callers fall
    /// back to the alrelio.conf directive.
    /// </summary>
    public static string? ReadHostOverride(IConfiguration? configuration)
    {
        if (configuration == null)
        {
            return null;
        }

        // The sectioned key wins over the bare root key; both are checked so either layout of host
        // config is honoured.
        var o = configuration["WebServer:AgentPublicServerUrl"] ?? configuration["AgentPublicServerUrl"];
        return string.IsNullOrWhiteSpace(o) ? null : o.Trim();
    }

    public static string Resolve(IConfiguration? configuration, WebServerConfig webServer)
    {
        var fromHost = ReadHostOverride(configuration);
        // A non-blank host override always wins over the directive, even when the directive is
        // set.
        if (!string.IsNullOrWhiteSpace(fromHost))
        {
            return fromHost;
        }

        var configured = webServer.AgentPublicServerUrl?.Trim();
        // No default origin exists: agents need a reachable address, so a missing value stops the
        // host instead of guessing.
        if (string.IsNullOrWhiteSpace(configured))
        {
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl is required. Add e.g. \"AgentPublicServerUrl https://alrelio.example:5443\" under <WebServer> in alrelio.conf.");
        }

        return configured;
    }
}
