using Microsoft.Extensions.Configuration;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Resolves the canonical management HTTP public base URL for agents (+<c>/api</c> path), WebAuthn origins,
/// and OAuth redirects from global configuration only.
/// </summary>
public static class PublicServerUrlResolver
{
    /// <summary>
    /// Optional override from configuration keys <c>WebServer:PublicServerUrl</c> or root <c>PublicServerUrl</c>.
    /// Used when <c>WebServer</c> is merged from the database but alrelio-specific bootstrap still supplies a host.
    /// </summary>
    public static string? ReadHostOverride(IConfiguration? configuration)
    {
        if (configuration is null)
            return null;
        // The nested WebServer key wins over the root key when both are set.
        var v = configuration["WebServer:PublicServerUrl"] ?? configuration["PublicServerUrl"];
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>
    /// Uses an explicit <paramref name="configuration"/> override when present; otherwise <see cref="WebServerConfig.PublicServerUrl"/> must be set.
    /// </summary>
    public static string Resolve(IConfiguration? configuration, WebServerConfig webServer)
    {
        // A configuration override replaces the WebServer value entirely, even when that value is
        // set; an override is not checked for being an absolute URL.
        var overrideHost = ReadHostOverride(configuration);
        if (!string.IsNullOrWhiteSpace(overrideHost))
            return overrideHost;

        // Reached only without an override; a missing or blank value is a startup error rather
        // than a guess.
        var url = webServer.PublicServerUrl?.Trim();
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException(
                "<WebServer> PublicServerUrl is required. Add e.g. \"PublicServerUrl https://alrelio.example:5002\" under <WebServer> in alrelio.conf.");
        return url;
    }
}
