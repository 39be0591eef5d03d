using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Operator-facing certificate request record with optional subject inspection.</summary>
public sealed record CertificateRequestDetailModel(
    Guid Id,
    Guid AgentId,
    string AgentName,
    string PrimaryDNSName,
    IReadOnlyList<string> SubjectAlternativeNames,
    string? ParentDNSZone,
    CertificateRequestStatusKind Status,
    CertificateKeySourceKind KeySource,
    CertificateKeyAlgorithmKind KeyAlgorithm,
    Guid? CaProfileId,
    Guid? ManagedCertificateId,
    Guid? CaProfileBackendUsedId,
    bool CsrSubmittedByAgent,
    string CsrSubjectSource,
    CsrSubjectInspection? CsrInspection,
    string? CsrInspectError,
    DateTime CreatedAtUtc,
    DateTime? CompletedAtUtc,
    string? FailureReason,
    IReadOnlyList<string> NextSteps);
