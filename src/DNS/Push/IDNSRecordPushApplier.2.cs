/*
 * Applies one zone push operation asynchronously and returns its push result.
 */
namespace AlreLio.DNS.Push;

public interface IDNSRecordPushApplier
{
    Task<DNSRecordPushResult> ApplyAsync(
        DNSZonePushOperationContext context,
        CancellationToken cancellationToken);
}
