using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Load-time proof for external DNS providers: AXFR (bind/powerdns) or RNDC (bind only).
/// </summary>
public interface IDNSProviderConnectionVerifier
{
    /// <summary>
    /// Proves AXFR reachability for the zone with the TSIG credential.
    /// </summary>
    Task VerifyAxfrAsync(
        string zoneDNSName,
        DNSProviderType providerType,
        string serverAddress,
        string tsigAlgorithm,
        string plaintextCredential,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Proves RNDC control with the named TSIG key.
    /// </summary>
    Task VerifyRndcAsync(
        DNSProviderType providerType,
        string serverAddress,
        int port,
        string tsigKeyName,
        string secretBase64,
        string tsigAlgorithm,
        CancellationToken cancellationToken = default);

    /// <summary>BIND only: RNDC <c>addzone</c> for a zone master-authored or otherwise new at the provider.</summary>
    Task CreateZoneWithRndcAsync(
        string zoneDNSName,
        DNSProviderType providerType,
        string serverAddress,
        int port,
        string tsigKeyName,
        string secretBase64,
        string tsigAlgorithm,
        CancellationToken cancellationToken = default);
}
