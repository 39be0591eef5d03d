/*
 * Gives the change-set service a blocking call that passes the async claim-and-execute method to
 * SyncOverAsync.Run and returns its result.
 */
using AlreLio.Api.Endpoints.Management;
using AlreLio.Persistence;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.Shared.Hosting;

namespace AlreLio.Data.Persistence.Dns;

public sealed partial class DNSRecordChangeSetService
{
    public bool TryExecuteNextPendingTask(CancellationToken ct = default) =>
        SyncOverAsync.Run(
            () => TryExecuteNextPendingTaskAsync(ct));
}
