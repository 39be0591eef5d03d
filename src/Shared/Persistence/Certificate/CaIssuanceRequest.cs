using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Request snapshot dispatched to a CA adapter when invoking an issuance worker.
/// </summary>
public sealed class CaIssuanceRequest
{
    public required Guid RequestId { get; init; }
    public required EffectiveTlsCertificate Binding { get; init; }
    /// <summary>
    /// Defaults to a new instance, so adapters never see a null config when the caller omits it.
    /// </summary>
    public CertbotConfig CertbotConfig { get; init; } = new();

    /// <summary>Optional CSR in PEM format.</summary>
    public string? CsrPem { get; init; }

    /// <summary>Optional private key in PEM format.</summary>
    public string? PrivateKeyPem { get; init; }

    /// <summary>
    /// Only a flag here; what staging means is left to the CA adapter.
    /// </summary>
    public bool Staging { get; init; }
}
