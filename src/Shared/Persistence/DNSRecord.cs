namespace AlreLio.Shared.Persistence;
/// <summary>Value object for a DNS record within a zone.</summary>
public sealed record DNSRecord(string Name, string Type, string Content, int TtlSeconds, int? Priority = null);
