using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Where a certificate's private key comes from; stored as server_generated, client_supplied or
/// either.
/// </summary>
[JsonConverter(typeof(CertificateKeySourceKindJsonConverter))]
public enum CertificateKeySourceKind
{
    ServerGenerated = 0,
    ClientSupplied = 1,
    Either = 2,

    /// <summary>Same stored value as ClientSupplied: the agent submits a CSR.</summary>
    ClientSuppliedCsr = ClientSupplied,
}
