/*
 * Runs one automatic renewal pass over the effective TLS certificate bindings of the current
 * configuration. A binding is checked only if its key source allows server-side renewal. For such
 * a binding, the pass finds the latest active certificate for its primary DNS name, loads that
 * certificate's PEM material from storage, and renews when it is expiring soon or its DNS names no
 * longer match the binding. Renewal runs inside the task tracker under a new correlation id, which
 * is also passed to the issuance. A failure on one binding is logged and the pass moves on; only
 * cancellation of its own token ends it.
 */
using System.Text.Json.Nodes;
using AlreLio.Acme;
using AlreLio.Core.Renewal;
using AlreLio.Core.Storage;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Automatic renewal of the catalogue certificates: a binding whose latest active certificate is
/// expiring soon, or no longer carries the configured DNS names, is issued again on the server
/// and recorded as a <c>certificate.renew.auto</c> task. Bindings whose key the server does not
/// hold, and bindings with no stored material, are left to their owners.
/// </summary>
public sealed class CertificateRenewalCycleService(
    IAlreLioConfigurationService configuration,
    ICertificatePersistenceService certificatePersistence,
    ICertificateStorageMaterialLoader materialLoader,
    ICertificateManagementIssuanceService issuance,
    ITaskTrackingService taskTracking,
    ILogger<CertificateRenewalCycleService> logger) : ICertificateRenewalCycleService
{
    /// <summary>
    /// Blocks the calling thread until the async pass finishes or is cancelled.
    /// </summary>
    public void CheckAndRenewCertificates(CancellationToken cancellationToken = default) =>
        AlreLio.Shared.Hosting.SyncOverAsync.Run(() => CheckAndRenewCertificatesAsync(cancellationToken));

    private async Task CheckAndRenewCertificatesAsync(CancellationToken ct)
    {
        // ToList takes a snapshot of the bindings before any await, so the pass works on the
        // configuration as it was loaded at its start.
        foreach (var binding in configuration.LoadConfiguration().EnumerateEffectiveTlsCertificates().ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(binding.KeySource))
            {
                continue;
            }

            try
            {
                var latest = await certificatePersistence
                    .FindLatestActiveByPrimaryDNSNameAsync(binding.PrimaryDNSName, ct)
                    .ConfigureAwait(false);
                if (latest is null)
                {
                    continue;
                }

                var info = await materialLoader
                    .LoadFromStorageRelativePathAsync(binding.PrimaryDNSName, latest.StorageRelativePath, ct)
                    .ConfigureAwait(false);
                // Skips when no cert.pem is stored. Otherwise it renews when 30 days or fewer
                // remain or the names differ. For example, 45 days left with matching names is
                // skipped, while 45 days left after a name was added to the binding is renewed.
                if (info is null
                    || (!info.IsExpiringSoon && AcmeRenewalEvaluator.DNSNamesMatchConfiguration(binding, info)))
                {
                    continue;
                }

                await RenewAsync(binding, info.DaysUntilExpiry, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this pass's own token propagates. An
                // OperationCanceledException from any other source falls through to the general
                // handler below and is only logged.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Automatic renewal failed for {PrimaryDNSName}.", binding.PrimaryDNSName);
            }
        }
    }

    private async Task RenewAsync(EffectiveTlsCertificate binding, int daysUntilExpiry, CancellationToken ct)
    {
        logger.LogInformation(
            "Renewing {PrimaryDNSName} automatically ({Days} day(s) until expiry).",
            binding.PrimaryDNSName,
            daysUntilExpiry);
        // The same id is given to the task record and to the issuance, which ties the two
        // together.
        var correlationId = Guid.NewGuid().ToString("D");
        await taskTracking.TrackAsync(
                "certificate.renew.auto",
                "system",
                correlationId,
                null!,
                async () =>
                {
                    var outcome = await issuance.IssueServerManagedAsync(
                            binding,
                            "system",
                            correlationId,
                            CertificateIssueTaskTriggerKind.Management,
                            true,
                            ct)
                        .ConfigureAwait(false);
                    // A failed outcome becomes an exception, so the callback never returns a
                    // result JSON for it.
                    if (!outcome.Succeeded)
                    {
                        throw new InvalidOperationException(outcome.ErrorMessage ?? "Certificate renewal failed.");
                    }

                    // certificateId is written as JSON null when the outcome carries no
                    // certificate id.
                    return new JsonObject
                    {
                        ["primaryDNSName"] = binding.PrimaryDNSName,
                        ["requestId"] = outcome.RequestId.ToString("D"),
                        ["certificateId"] = outcome.CertificateId?.ToString("D")
                    }.ToJsonString();
                },
                ct)
            .ConfigureAwait(false);
    }
}
