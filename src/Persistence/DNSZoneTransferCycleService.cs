/*
 * Runs one AXFR poll cycle in two phases. The first opens a single database context, loads the
 * qualifying links with their providers and credential secrets, decrypts credentials through the
 * KMC, and collects plain tuples. The context is closed before any network work starts. The second
 * phase polls each target in turn: it marks the zone Running, fetches by AXFR, and upserts the
 * records. A failed fetch, a rejected upsert or an exception marks that zone Failed, and the other
 * zones carry on. Only cancellation of the caller's token ends the loop early.
 */
using AlreLio.Background;
using AlreLio.Data;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Kmc;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Persistence;

/// <summary>
/// One periodic AXFR poll: every live zone/provider link of a Bind or Rfc2136 provider is read by
/// zone transfer and its records replace the provider's external rows in the catalogue.
/// </summary>
public sealed class DNSZoneTransferCycleService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    IKeyManagementCore kmc,
    ICatalogueDNSRecordMutationService DNSRecords,
    ILogger<DNSZoneTransferCycleService> logger) : IDNSZoneTransferCycleService
{
    /// <summary>
    /// intervalSeconds is used only in the debug log line and does not affect what is polled.
    /// </summary>
    public void RunCycle(int intervalSeconds, CancellationToken ct = default) =>
        SyncOverAsync.Run(() => RunCycleAsync(intervalSeconds, ct));

    private async Task RunCycleAsync(int intervalSeconds, CancellationToken ct)
    {
        // Plain tuples let the database context be disposed before the slow transfers begin.
        List<(string DNSName, Guid ProviderId, string ServerAddress, string? TsigAlgorithm, string? Credential)> targets = new();
        await using (var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            // Loaded as read-only data; nothing in this phase is saved.
            var links = await db.DNSDomainProviderLinks.AsNoTracking()
                .Include(l => l.DNSDomain)
                .Include(l => l.DNSProvider!).ThenInclude(p => p.CredentialSecret)
                .Where(l => l.DeletedAt == null
                            && l.DNSProvider!.DeletedAt == null
                            && (l.DNSProvider.ProviderType == DNSProviderType.Bind
                                || l.DNSProvider.ProviderType == DNSProviderType.Rfc2136))
                .ToListAsync(ct)
                .ConfigureAwait(false);

            foreach (var link in links)
            {
                var provider = link.DNSProvider!;
                // Without a server address there is nothing to transfer from.
                if (string.IsNullOrWhiteSpace(provider.ServerAddress) || link.DNSDomain is null)
                    continue;

                // A provider without a credential secret is polled with a null credential. A
                // decryption failure here is not caught, so it ends the cycle before any zone is
                // polled.
                var credential = provider.CredentialSecret is null
                    ? null
                    : EncryptedSecretFactory.DecryptUtf8(provider.CredentialSecret, kmc);
                targets.Add((link.DNSDomain.DNSName, provider.Id, provider.ServerAddress, provider.TsigAlgorithm, credential));
            }
        }

        logger.LogDebug("AXFR poll cycle ({Interval} s) over {Count} zone/provider link(s).", intervalSeconds, targets.Count);
        foreach (var t in targets)
        {
            // Cancellation is checked between zones, in addition to inside each poll.
            ct.ThrowIfCancellationRequested();
            try
            {
                await PollOneAsync(t.DNSName, t.ProviderId, t.ServerAddress, t.TsigAlgorithm, t.Credential, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this cycle's token propagates. An
                // OperationCanceledException from any other source falls through to the catch
                // below and marks that zone Failed.
                throw;
            }
            catch (Exception ex)
            {
                // One failing zone does not stop the cycle for the others.
                logger.LogWarning(ex, "AXFR poll failed for {DNSName}/{ProviderId}.", t.DNSName, t.ProviderId);
                // The failure time is stamped so the zone no longer shows Running from the start
                // of PollOneAsync.
                await DNSRecords.SetExternalZoneSyncStatusAsync(t.DNSName, t.ProviderId, DNSProviderSyncStatus.Failed, DateTime.UtcNow, ct)
                    .ConfigureAwait(false);
            }
        }
    }

    private async Task PollOneAsync(string DNSName, Guid providerId, string serverAddress, string? tsigAlgorithm, string? credential, CancellationToken ct)
    {
        // Running is set with a null time before the transfer, so a long AXFR is visible as in
        // progress.
        await DNSRecords.SetExternalZoneSyncStatusAsync(DNSName, providerId, DNSProviderSyncStatus.Running, null, ct).ConfigureAwait(false);

        var fetch = await DNSAxfrRecordsFetcher.FetchAsync(DNSName, serverAddress, tsigAlgorithm, credential, logger, ct)
            .ConfigureAwait(false);
        // A successful upsert stamps the provider's sync status itself.
        if (!fetch.Ok || !await DNSRecords.UpsertExternalAsync(DNSName, providerId, fetch.Records, ct).ConfigureAwait(false))
        {
            // When the fetch succeeded but the upsert returned false, the fetch gives no failure
            // reason, so the fallback text is logged.
            logger.LogWarning("AXFR poll of {DNSName} from provider {ProviderId} did not update the catalogue: {Reason}",
                DNSName, providerId, fetch.FailureReason ?? "domain or provider row missing");
            await DNSRecords.SetExternalZoneSyncStatusAsync(DNSName, providerId, DNSProviderSyncStatus.Failed, DateTime.UtcNow, ct)
                .ConfigureAwait(false);
        }
    }
}
