/*
 * Plain mutable settings for one DNS provider, with no behavior of its own: connection details, a
 * credential string, optional RNDC and TSIG settings, and the timestamps and status of its
 * external synchronization.
 */
namespace AlreLio.Shared.Configuration;

public sealed class DNSProvider
{
    public Guid Id { get; set; }
    public DNSProviderType ProviderType { get; set; }
    public string Name { get; set; } = null!;
    public string ServerAddress { get; set; } = null!;
    public string Credential { get; set; } = string.Empty;
    public DNSProviderControlCapabilityKind CapabilityKind { get; set; }
    public int? RndcPort { get; set; }
    public string? TsigAlgorithm { get; set; }
    public string? TsigKeyName { get; set; }
    public DateTime? LastSyncedAtUtc { get; set; }
    public DateTime? LastSyncAttemptAtUtc { get; set; }
    public DNSProviderSyncStatus ExternalSyncStatus { get; set; }
}
