namespace AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Body for <c>PUT /api/dns/providers/{id}</c>.
/// <see cref="UpdateCredential"/> must be true to rotate the
/// <see cref="Credential"/>, matching the registrar pattern.
/// </summary>
public sealed record UpdateDNSProviderRequest(
    string ServerAddress,
    string Credential,
    bool UpdateCredential,
    string TsigAlgorithm,
    string? TsigKeyName = null,
    string? Name = null,
    string? CapabilityKind = null,
    int? RndcPort = null,
    string? VerifyWithDNSName = null,
    bool VerifyConnection = false);
