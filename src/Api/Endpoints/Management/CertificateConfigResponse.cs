using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management
{


    /// <summary>
    /// Record containing the configuration fields of a certificate.
    /// </summary>
    public sealed record CertificateConfigResponse(
        [property: JsonPropertyName("primaryDnsName")]
        string PrimaryDNSName,
        string ParentDomain,
        string Email,
        string KeySource,
        string KeyCustody,
        string KeyAlgorithm,
        string[] SubjectAlternativeNames,
        Guid? IdCaProfile
    );
}
