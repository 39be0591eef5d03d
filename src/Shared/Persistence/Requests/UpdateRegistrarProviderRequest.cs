namespace AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Body for <c>PUT /api/registrar/providers/{id}</c>.
///
/// <para>To rotate the reseller key, pass <see cref="UpdateCredential"/> =
/// true together with the new <see cref="ApiKey"/>; otherwise pass false.</para>
/// </summary>
public sealed record UpdateRegistrarProviderRequest(
    string Name,
    string ResellerUsername,
    string EnvironmentKind,
    string ServerAddress,
    string? ApiKey,
    bool UpdateCredential);
