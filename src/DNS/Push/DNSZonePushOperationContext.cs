using AlreLio.Shared.Configuration;

namespace AlreLio.DNS.Push;

/// <summary>
/// Immutable, runtime-only push payload assembled by higher layers from a
/// validated preflight/commit request and admin-configured DNS-provider
/// transport metadata.
/// </summary>
/// <param name="ZoneDNSName">Zone apex name (for example <c>example.com</c>).</param>
/// <param name="ServerHostOrIp">Provider control-channel target.</param>
/// <param name="ProviderType">Provider transport discriminator.</param>
/// <param name="TsigAlgorithm">TSIG algorithm; ignored for insecure transports.</param>
/// <param name="PlaintextCredential">
/// One-shot plaintext credential string held only in process memory;
/// may be <c>null</c> when no shared secret exists. Must never be persisted/logged outside push code paths.
/// </param>
/// <param name="OpType">Requested mutation semantics carried unchanged from the accepted decision.</param>
/// <param name="RrsetLabel">Relative owner label exactly as supplied in <c>proposedChange.rrsetLabel</c>.</param>
/// <param name="RrsetType">DNS RRTYPE token exactly as supplied in <c>proposedChange.rrsetType</c>.</param>
/// <param name="ValueContent">Record data exactly as supplied in <c>proposedChange.valueContent</c>.</param>
/// <param name="TtlSeconds">Requested TTL copied from <c>proposedChange.ttlSeconds</c> when non-null.</param>
/// <param name="PreviousTtlSeconds">
/// Observed TTL copied from <c>observedStateBefore.observedTtlSeconds</c> when provided; null on adds or when the provider omitted TTL.
/// </param>
public sealed record DNSZonePushOperationContext(
    string ZoneDNSName,
    string ServerHostOrIp,
    DNSProviderType ProviderType,
    string? TsigAlgorithm,
    string? PlaintextCredential,
    DNSZoneApplyOpType OpType,
    string RrsetLabel,
    string RrsetType,
    string ValueContent,
    int? TtlSeconds,
    int? PreviousTtlSeconds);
