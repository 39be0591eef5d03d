namespace AlreLio.Shared.Configuration;

public sealed class WebServerConfig
{
    /// <summary>
    /// Absolute <c>http</c> or <c>https</c> origin the Server listens on.
    /// Not a place to publish a friendly name; agents use <see cref="AgentPublicServerUrl"/> for the public host.
    /// </summary>
    public string? PublicServerUrl { get; set; }

    /// <summary>
    /// Defaults to 5002 when not configured; AgentTlsPort must differ from it.
    /// </summary>
    public int Port { get; set; } = 5002;

    /// <summary>
    /// Dedicated listener for <c>/api/agent/v1</c>. Must differ from <see cref="Port"/>.
    /// </summary>
    public int? AgentTlsPort { get; set; }

    /// <summary>
    /// Absolute <c>https</c> base URL for the <c>/api/agent/v1</c> surface (host + path prefix); its port must equal <see cref="AgentTlsPort"/>.
    /// </summary>
    public string? AgentPublicServerUrl { get; set; }

    public string? AgentTlsCertificatePath { get; set; }

    public string? AgentTlsPrivateKeyPath { get; set; }

    /// <summary>
    /// Validates the management origin (absolute <c>http</c> or <c>https</c> URL) and the agent HTTPS listener settings.
    /// </summary>
    public void RequireForHost()
    {
        // The management URL is checked first, so its error shows before any agent listener
        // errors.
        ValidatePublicServerUrl();

        // Ports outside 1–65535 are reported with the same "required" message as a missing port.
        if (AgentTlsPort is null
            || AgentTlsPort.Value is < 1 or > 65535)
            throw new InvalidOperationException(
                "<WebServer> AgentTlsPort is required. Add e.g. \"AgentTlsPort 5443\" under <WebServer> in alrelio.conf.");

        // The two listeners cannot share a port, even with a different scheme.
        if (AgentTlsPort.Value == Port)
            throw new InvalidOperationException(
                "<WebServer> AgentTlsPort must differ from Port (management HTTP and agent HTTPS use separate listeners).");

        if (string.IsNullOrWhiteSpace(AgentPublicServerUrl))
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl is required. Add e.g. \"AgentPublicServerUrl https://alrelio.example:5443\" under <WebServer> in alrelio.conf.");

        // Only https is accepted for agents, whereas the management URL also allows http.
        if (!Uri.TryCreate(AgentPublicServerUrl.Trim(), UriKind.Absolute, out var agentUri)
            || agentUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl must be an absolute https URL (e.g. https://alrelio.example:5443).");

        if (string.IsNullOrEmpty(agentUri.Host))
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl must include a host name.");

        if (agentUri.Port != AgentTlsPort.Value)
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl port must match AgentTlsPort.");
    }

    private void ValidatePublicServerUrl()
    {
        if (string.IsNullOrWhiteSpace(PublicServerUrl))
            throw new InvalidOperationException(
                "<WebServer> PublicServerUrl is required. Add e.g. \"PublicServerUrl http://alrelio.example:5002\" under <WebServer> in alrelio.conf.");
        if (!Uri.TryCreate(PublicServerUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException(
                "<WebServer> PublicServerUrl must be an absolute http or https URL (e.g. http://alrelio.example:5002).");
        if (string.IsNullOrEmpty(uri.Host))
            throw new InvalidOperationException(
                "<WebServer> PublicServerUrl must include a host name.");
    }

    /// <summary>Host name from the agent-facing API URL (<see cref="AgentPublicServerUrl"/>), for TLS certificate issuance.</summary>
    public string ResolveAgentTlsHost()
    {
        // Repeats the RequireForHost checks so it can be called on its own; the scheme is not
        // checked here.
        if (string.IsNullOrWhiteSpace(AgentPublicServerUrl))
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl is required.");
        if (!Uri.TryCreate(AgentPublicServerUrl.Trim(), UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host))
            throw new InvalidOperationException(
                "<WebServer> AgentPublicServerUrl must include a host name.");
        return uri.Host;
    }
}
