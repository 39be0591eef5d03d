using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Key algorithm of a policy, catalogue certificate or request; stored as rsa_2048 ... ecdsa_p521
/// or "either" (no preference, the column default).
/// </summary>
[JsonConverter(typeof(CertificateKeyAlgorithmKindJsonConverter))]
public enum CertificateKeyAlgorithmKind
{
    Either = 0,
    RSA2048 = 1,
    RSA4096 = 2,
    ECDSAP256 = 3,
    ECDSAP384 = 4,
    ECDSAP521 = 5,

    // Other spellings of the same stored values, used by the data layer and the endpoints.
    Unspecified = Either,
    Rsa2048 = RSA2048,
    Rsa4096 = RSA4096,
    EcdsaP256 = ECDSAP256,
    EcdsaP384 = ECDSAP384,
    EcdsaP521 = ECDSAP521,
}
