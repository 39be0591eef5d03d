using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>How a certificate was superseded; stored as renew or rekey.</summary>
[JsonConverter(typeof(CertificateSuccessorKindJsonConverter))]
public enum CertificateSuccessorKind
{
    Renew = 0,
    Rekey = 1,
}
