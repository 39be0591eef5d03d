namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Server-side binding after attach or hub-originated issuance. Hub credentials and portable assertion material use envelope encryption.
/// </summary>
public sealed class LicensingHubBindingEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// One binding per subscription and hub instance for a product.
    /// </summary>
    public Guid IdSubscription { get; set; }

    public string ProductSlug { get; set; } = string.Empty;

    public string HubInstanceId { get; set; } = string.Empty;

    public DateTime BoundAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }

    /// <summary>
    /// All three secrets are required and stored envelope-encrypted.
    /// </summary>
    public Guid IdLicenseAttachTokenSecret { get; set; }

    public EncryptedSecretEntity LicenseAttachTokenSecret { get; set; } = null!;

    public Guid IdHubCredentialSecret { get; set; }

    public EncryptedSecretEntity HubCredentialSecret { get; set; } = null!;

    public Guid IdLicenseAssertionSecret { get; set; }

    public EncryptedSecretEntity LicenseAssertionSecret { get; set; } = null!;
}
