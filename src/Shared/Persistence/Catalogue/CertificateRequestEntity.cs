/*
 * Row for one certificate request from an agent. It holds its status, key source and algorithm, an
 * optional CSR held as an encrypted secret, subject override JSON, the DNS names, CA profile ids,
 * and an optional link to the resulting managed certificate and to the processing task.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificateRequestEntity
{
    public Guid Id { get; set; }

    public Guid IdAgent { get; set; }
    /// <summary>
    /// The null! initializer only silences nullable warnings; the navigation stays null until it is
    /// loaded or assigned.
    /// </summary>
    public AgentEntity Agent { get; set; } = null!;

    public Guid? IdManagedCertificate { get; set; }
    public ManagedCertificateEntity? ManagedCertificate { get; set; }

    public CertificateRequestStatusKind Status { get; set; }

    public CertificateKeySourceKind KeySource { get; set; }
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; set; }

    /// <summary>Empty for agent TPM CSR; PEM-encoded CSR for server-generated or submitted keys.</summary>
    public Guid? IdCsrSecret { get; set; }
    public EncryptedSecretEntity? CsrSecret { get; set; }

    public string? CsrSubjectOverrideJson { get; set; }

    public string PrimaryDNSName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a JSON empty array rather than an empty string.
    /// </summary>
    public string SubjectAlternativeNamesJson { get; set; } = "[]";

    public string? FailureReason { get; set; }

    /// <summary>
    /// IdCaProfile and IdCaProfileBackendUsed are separate ids with no navigation properties here.
    /// </summary>
    public Guid? IdCaProfile { get; set; }

    public Guid? IdCaProfileBackendUsed { get; set; }

    public Guid? IdProcessingAlreLioTask { get; set; }
    public AlreLioTaskEntity? ProcessingAlreLioTask { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}
