namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Tracks domain registration and registrant-lock posture separate from authoritative DNS lookup results.</summary>
public sealed class DomainRegistrationStateEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSDomain { get; set; }

    public DNSDomainEntity? DNSDomain { get; set; }

    /// <summary>
    /// "unknown" until a registration check settles the lock state.
    /// </summary>
    public string TransferLockKind { get; set; } = "unknown";

    public string? RegistrarName { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>JSON object keyed by contact role.</summary>
    public string? ContactsSnapshotJson { get; set; }

    /// <summary>
    /// Baseline contacts, in the same form as ContactsSnapshotJson, to compare later snapshots
    /// against.
    /// </summary>
    public string? BaselineContactsSnapshotJson { get; set; }

    public DateTime? LastCheckedAtUtc { get; set; }

    public string? LastCheckError { get; set; }

    public DateTime? NextCheckAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
