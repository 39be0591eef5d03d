/*
 * Tracks CA-side state for one certificate, linked by IdCertificate. ProviderKind defaults to
 * "acme_native" and StatusKind to "unknown". It also holds the revocation time and reason, the
 * last and next check times, and the last check error.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificateCaStateEntity
{
    public Guid Id { get; set; }
    public Guid IdCertificate { get; set; }
    public CertificateEntity Certificate { get; set; } = null!;
    public string ProviderKind { get; set; } = "acme_native";
    public Guid? IdCaProfileBackend { get; set; }
    public string StatusKind { get; set; } = "unknown";
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }
    public DateTime? LastCheckedAtUtc { get; set; }
    public string? LastCheckError { get; set; }
    public DateTime? NextCheckAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAt { get; set; }
}
