/*
 * Reseller login, API key, environment and optional endpoint passed to every OpenSrsClient call.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public sealed record OpenSrsCredentials(
    string ResellerUsername,
    string ApiKey,
    string EnvironmentKind,
    string? EndpointOverride = null);
