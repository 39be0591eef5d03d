namespace AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Body for <c>POST /api/dns/providers</c>.
///
/// <para>Registers a DNS server by its <see cref="ServerAddress"/> together
/// with the <see cref="Credential"/> used to authenticate against it.
/// <see cref="ProviderType"/> selects the protocol.</para>
/// </summary>
public sealed record CreateDNSProviderRequest(
    string ProviderType,
    string ServerAddress,
    string Credential,
    string TsigAlgorithm,
    string? TsigKeyName = null,
    string? Name = null,
    string? VerifyWithDNSName = null,
    string? CapabilityKind = null,
    int? RndcPort = null);
