/*
 * Immutable positional record for one row of a certificate management table, joining certificate,
 * request, key, CA-status and predecessor/successor fields; nearly every value is nullable, except
 * the alternative-names array and the IsExpired and ServerRetainsPrivateKey flags.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

public sealed record CertificateManagementTableRowResponse(
    Guid? CertificateId,
    Guid? RequestId,
    [property: JsonPropertyName("primaryDnsName")] string? PrimaryDNSName,
    string? ParentDomain,
    string? Email,
    string? CatalogueKeySource,
    string[] SubjectAlternativeNames,
    Guid? IdCaProfile,
    string? AgentName,
    string? CertificateKeySource,
    string? KeyAlgorithm,
    string? CommonName,
    string? Organization,
    DateTime? NotAfterUtc,
    DateTime? IssuedAtUtc,
    string? CertificateThumbprintSha256,
    string? CsrPublicKeyThumbprintSha256,
    int? DaysUntilExpiry,
    bool? IsExpiringSoon,
    bool IsExpired,
    bool ServerRetainsPrivateKey,
    string? CaStatusKind,
    DateTime? CaLastCheckedAtUtc,
    string? OperationalStatusKind,
    Guid? IdSuccessorCertificate,
    string? SuccessorKind,
    Guid? IdPredecessorCertificate,
    DateTime? ScheduledRevokeAtUtc,
    DateTime? RekeyStartedAtUtc);
