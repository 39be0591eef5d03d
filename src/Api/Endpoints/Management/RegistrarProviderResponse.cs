/*
 * Defines request and response records for managing registrar providers.
 */
namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// The response exposes only a HasCredential flag, never the key.
/// </summary>
public sealed record RegistrarProviderResponse(
    Guid Id,
    string ProviderType,
    string Name,
    string ResellerUsername,
    string EnvironmentKind,
    string ServerAddress,
    bool HasCredential);

public sealed record CreateRegistrarProviderManagementRequest(
    string ProviderType,
    string Name,
    string ResellerUsername,
    string EnvironmentKind,
    string? ServerAddress,
    string ApiKey);
