using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Custody the agent must give a certificate's private key; stored as tpm_required, tpm_preferred,
/// tpm_wrapped_disk, software_sealed or either. TpmPreferred is the read fallback everywhere.
/// </summary>
[JsonConverter(typeof(CertificateKeyCustodyKindJsonConverter))]
public enum CertificateKeyCustodyKind
{
    TpmPreferred = 0,
    TpmRequired = 1,
    TpmWrappedDisk = 2,
    SoftwareSealed = 3,
    Either = 4,
}
