/*
 * Attaches one backend, with a Priority, to a CA profile. SystemCaKind defaults to
 * "lets_encrypt_production", and an encrypted credential secret may be linked.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CaProfileBackendEntity
{
    public Guid Id { get; set; }
    public Guid IdCaProfile { get; set; }
    public CaProfileEntity CaProfile { get; set; } = null!;
    public int Priority { get; set; }
    public string SystemCaKind { get; set; } = "lets_encrypt_production";
    public Guid? IdCredentialSecret { get; set; }
    public EncryptedSecretEntity? CredentialSecret { get; set; }
    public DateTime? DeletedAt { get; set; }
}
