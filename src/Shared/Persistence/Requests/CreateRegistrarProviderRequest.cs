namespace AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Body for <c>POST /api/registrar/providers</c>.
///
/// <para>Registers one row per (reseller account × environment)
/// combination, together with the reseller <see cref="ApiKey"/>.</para>
/// </summary>
public sealed record CreateRegistrarProviderRequest(
    string ProviderType,
    string Name,
    string ResellerUsername,
    string EnvironmentKind,
    string ServerAddress,
    string ApiKey);
