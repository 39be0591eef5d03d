using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Api.Endpoints;

/// <summary>
/// An agent's issuance request. GenerateKeyOnServer and CsrPem must match the certificate's key
/// source; SubjectAlternativeNames, when given, replace the configured list.
/// </summary>
public sealed record CreateCertificateIssueRequest(
    string PrimaryDNSName,
    string[]? SubjectAlternativeNames = null,
    bool GenerateKeyOnServer = false,
    string? CsrPem = null,
    CertificateKeyAlgorithmKind? KeyAlgorithm = null,
    CertificateIssueCsrSubjectOverrideRequest? CsrSubjectOverrides = null);

/// <summary>Null fields inherit the subject defaults.</summary>
public sealed record CertificateIssueCsrSubjectOverrideRequest(
    string? Organization = null,
    string? OrganizationalUnit = null,
    string? Locality = null,
    string? State = null,
    string? Country = null,
    string? CommonName = null);

/// <summary>A denial decided on the agent, recorded for operators only.</summary>
public sealed record AgentRecordIssueDenialRequest(string PrimaryDNSName, string? DenyReason);

public sealed record CertificateRequestStatusResponse(
    Guid RequestId,
    string PrimaryDNSName,
    string Status,
    string? FailureReason,
    DateTime CreatedAtUtc,
    DateTime? CompletedAtUtc);
