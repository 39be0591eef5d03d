namespace AlreLio.Persistence;

/// <summary>Task payload naming the domain a domain task acted on.</summary>
public sealed record DomainTaskDNSNamePayload(string DNSName);

/// <summary>Task payload of a domain create or update: the stored name and contact email.</summary>
public sealed record DomainTaskDNSNameEmailPayload(string DNSName, string? Email);
