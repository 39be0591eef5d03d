namespace AlreLio.Persistence;

/// <summary>
/// Result of refreshing a single provider.
/// </summary>
public sealed record DNSProviderRefreshResultResponse(
    Guid ProviderId,
    string ProviderType,
    string Name,
    string ServerAddress,
    string Result,
    string Message
);

/// <summary>
/// Result of refreshing all providers for a DNS name.
/// </summary>
public sealed record DNSProviderRefreshAllResponse(
    string DNSName,
    int TotalProviders,
    int SucceededProviders,
    int FailedProviders,
    int SkippedProviders,
    DNSProviderRefreshResultResponse[] Providers,
    Guid? TaskId
);

/// <summary>
/// Transferable DNS record snapshot used during destructive refresh + restore.
/// </summary>
public sealed record DNSRecordRollbackDto(
    string DNSName,
    Guid Id,
    Guid IdDNSDomain,
    string Name,
    string RecordType,
    string Content,
    int? TtlSeconds,
    string Origin,
    Guid? IdDNSProvider,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    DateTime? DeletedAt,
    int? Priority = null
);

/// <summary>
/// Stable ingress payload for queued DNS record creation.
/// </summary>
public sealed record DNSRecordCreatePayloadDto(
    string DNSName,
    Guid RecordId
);

/// <summary>
/// Stable ingress payload for queued DNS record deletion.
/// </summary>
public sealed record DNSRecordDeletePayloadDto(
    string DNSName,
    Guid RecordId
);
