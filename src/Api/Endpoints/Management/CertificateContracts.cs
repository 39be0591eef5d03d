/*
 * Immutable records for the management API: a detailed view of one certificate request, and small
 * payloads that carry DNS names and renewal outcomes for certificate tasks.
 */
namespace AlreLio.Api.Endpoints.Management;

using System.Text.Json.Serialization;

/// <summary>
/// The JsonPropertyName attributes fix the JSON names as "primaryDnsName" and "parentDnsZone" under
/// any naming policy, where camel-casing would give "primaryDNSName".
/// </summary>
public sealed record CertificateRequestDetailResponse(
    Guid Id,
    Guid AgentId,
    string AgentName,
    [property: JsonPropertyName("primaryDnsName")]
    string PrimaryDNSName,
    IReadOnlyList<string> SubjectAlternativeNames,
    [property: JsonPropertyName("parentDnsZone")]
    string ParentDNSZone,
    string Status,
    string KeySource,
    string KeyAlgorithm,
    Guid? CaProfileId,
    Guid? ManagedCertificateId,
    Guid? CaProfileBackendUsedId,
    bool CsrSubmittedByAgent,
    string CsrSubjectSource,
    CertificateSubjectDetailResponse CsrSubject,
    CertificateRequestCsrKeyResponse CsrPublicKey,
    string CsrInspectError,
    DateTime CreatedAtUtc,
    DateTime? CompletedAtUtc,
    string FailureReason,
    IReadOnlyList<string> NextSteps);

/// <summary>
/// KeySizeBits is nullable, so a key size can be left out.
/// </summary>
public sealed record CertificateRequestCsrKeyResponse(
    string Algorithm,
    int? KeySizeBits);

/// <summary>
/// The task payloads carry no attributes, so their JSON names follow the serializer's settings.
/// </summary>
public sealed record CertificateTaskNamesPayload(string PrimaryDNSName, string ParentDNSDomainName);

public sealed record CertificateTaskDNSNamePayload(string PrimaryDNSName);

public sealed record CertificateTaskRenewResultPayload(string PrimaryDNSName, bool Success);
