using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management
{
    /// <summary>
    /// Summary record containing essential fields for listing certificates.
    /// </summary>
    public sealed record CertificateSummaryItemResponse(
        Guid Id, //id acme certificate
        Guid RequestId, //request id acme certificate
        Guid AgentId, // agent id
        string AgentName, //agent name
        [property: JsonPropertyName("primaryDnsName")]
        string PrimaryDNSName,
        string KeySource,
        string KeyAlgorithm,
        //from cert x509
        DateTime NotBeforeUtc,
        //from cert 509
        DateTime NotAfterUtc,
        DateTime CreatedAtUtc,
        string CertificateThumbprintSha256,
        string Organization, //certificate subject organization
        string CommonName,
        bool IsDeleted
    );
}
