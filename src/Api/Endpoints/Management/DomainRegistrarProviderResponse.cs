/*
 * Record giving a domain registrar provider's identity, name and environment kind.
 */
namespace AlreLio.Api.Endpoints.Management;

public sealed record DomainRegistrarProviderResponse(
    Guid Id,
    string ProviderType,
    string Name,
    string EnvironmentKind);
