namespace AlreLio.DNS.Push;

using AlreLio.Shared.Configuration;

/// <summary>Routes push operations by <see cref="DNSProviderType"/>.</summary>
public sealed class DispatchingDNSRecordPusher : IDNSRecordPushApplier
{
    /// <summary>
    /// Shared by both nsupdate-backed provider types; the context carries the provider type.
    /// </summary>
    private readonly NsupdateDNSRecordPusher _nsupdate;

    /// <summary>
    /// Only the nsupdate pusher is injected, so Bind and Rfc2136 providers are the only types
    /// that can be pushed; every other type returns a failed result without throwing.
    /// </summary>
    public DispatchingDNSRecordPusher(NsupdateDNSRecordPusher nsupdate) => _nsupdate = nsupdate;

    /// <inheritdoc />
    public Task<DNSRecordPushResult> ApplyAsync(DNSZonePushOperationContext context, CancellationToken cancellationToken)
        => context.ProviderType switch
        {
            DNSProviderType.Bind or DNSProviderType.Rfc2136 => _nsupdate.ApplyAsync(context, cancellationToken),
            DNSProviderType.Cloudflare or DNSProviderType.Route53 or DNSProviderType.PowerDns => Task.FromResult(
                new DNSRecordPushResult(false, $"Provider type \"{context.ProviderType}\" does not support automated zone push yet.")),
            _ => Task.FromResult(
                new DNSRecordPushResult(false, $"Unknown provider type \"{context.ProviderType}\" for zone push."))
        };
}
