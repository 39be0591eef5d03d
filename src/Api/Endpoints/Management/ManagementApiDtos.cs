/*
 * Immutable request and response records for the certificate management endpoints; the version
 * detail nests version info, a catalogue snapshot and management flags, while each start response
 * returns the certificate id with the id of the task or request it created.
 */
using AlreLio.Api;

namespace AlreLio.Api.Endpoints.Management;

public sealed record CertificateVersionInfoResponse(
    Guid CertificateId,
    Guid RequestId,
    [property: System.Text.Json.Serialization.JsonPropertyName("primaryDnsName")] string PrimaryDNSName,
    string CertificateKeySource,
    string KeyAlgorithm,
    DateTime IssuedAtUtc,
    DateTime NotAfterUtc,
    string AgentName,
    string CertificateThumbprintSha256,
    string CsrPublicKeyThumbprintSha256,
    CertificateSubjectDetailResponse IssuedSubject,
    string StorageRelativePath,
    string OperationalStatusKind);

public sealed record CertificateVersionManagementResponse(
    bool ServerRetainsPrivateKey,
    string PrivateKeyHolder,
    bool CatalogueKeySourceMatchesVersion);

public sealed record CertificateVersionDetailResponse(
    CertificateVersionInfoResponse Version,
    CertificateCatalogueSnapshotResponse Catalogue,
    CertificateVersionManagementResponse Management);

/// <summary>
/// Reason is nullable, so a rekey request may leave it out.
/// </summary>
public sealed record RekeyCertificateRequest(string? Reason);

public sealed record StartCertificateRekeyResponse(
    Guid CertificateId,
    Guid IssueTaskId,
    string OperationalStatusKind);

public sealed record StartCertificateRenewIssuedResponse(
    Guid CertificateId,
    Guid RequestId,
    string OperationalStatusKind);

public sealed record StartCertificateRevokeResponse(
    Guid CertificateId,
    Guid TaskId,
    string OperationalStatusKind);

public sealed record StartCertificateCaStatusRefreshResponse(
    Guid CertificateId,
    Guid TaskId);

/// <summary>Serializes as {"error": ...}, the shape of the other management error bodies.</summary>
public sealed record ErrorResponse<T>(T Error);

/// <summary>
/// Counterpart to ErrorResponse that puts the payload under a single Success property.
/// </summary>
public sealed record SuccessResponse<T>(T Success);
