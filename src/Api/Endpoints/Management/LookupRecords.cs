using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Single element of the certificate list returned by <c>GET /v1/certificates</c>.
/// Carries the certificate metadata plus the Alt Names column.
/// </summary>
public sealed record CertificateListItemResponse(
    [property: JsonPropertyName("primaryDnsName")] string PrimaryDNSName,
    string ParentDomain,
    string Email,
    string KeySource,
    string KeyCustody,
    string KeyAlgorithm,
    string[] SubjectAlternativeNames,
    Guid? IdCaProfile,
    DateTime? LiveExpiryDateUtc,
    int? LiveDaysUntilExpiry,
    bool? LiveIsExpiringSoon,
    bool HasIssuedCertificate,
    bool ServerRetainsPrivateKey);

/// <summary>
/// CA-revocation status of a single certificate.
/// </summary>
public sealed record CertificateCaStatusResponse(
    Guid CertificateId,
    Guid? IdCaProfileBackend,
    string ProviderKind,
    string StatusKind,
    DateTime? RevokedAtUtc,
    string? RevocationReason,
    DateTime? LastCheckedAtUtc,
    string? LastCheckError,
    DateTime? NextCheckAtUtc);

/// <summary>
/// Body of <c>POST /v1/certificates/{id}/ca_revoke</c>.
/// </summary>
public sealed record RevokeCertificateAtCaRequest(
    string Reason);

/// <summary>
/// Body of <c>POST /v1/certificates/{id}/download</c>: the requested bundle
/// type, its format and an optional password for the bundle.
/// </summary>
public sealed record CertificateDownloadRequest(
    string? Type,
    string? Format,
    string? Password);

/// <summary>
/// Body of <c>POST /v1/certificates/bulk_delete</c>. Lets an operator purge
/// several certificates in one round trip.
/// </summary>
public sealed record BulkDeleteCertificatesRequest(
    Guid[] CertificateIds);
