/*
 * Keeps a per-certificate cache of the issuing CA's view of a certificate (valid, revoked or
 * unknown) and drives revocation at that CA. Each CA-facing path loads the certificate with its
 * request from a short-lived context and resolves the CA profile backend. It backfills the
 * request's recorded backend when that is empty, maps the backend's system CA kind to a provider
 * through the registry, and reads the full-chain PEM from storage. Provider results are written
 * through the state service's upsert, together with a backoff schedule for the next status check.
 * Revocation runs either as one call or as a perform-then-record pair.
 */
using AlreLio.Acme;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Resolves a certificate's ordering profile backend and refreshes (and optionally confirms revocation at) the CA
/// using the registered <see cref="ICertificateAuthorityProvider"/>; results are cached via the state service.
/// </summary>
public sealed class CertificateCaStateOrchestrator : ICertificateCaRevocationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly ICertificateAuthorityProviderRegistry _providerRegistry;
    /// <summary>
    /// Store for the cached CA state rows; every write from this class goes through its upsert, and
    /// earlier rows are read from it to compute the backoff.
    /// </summary>
    private readonly ICertificateCaStateService _caStates;
    /// <summary>
    /// Supplies the storage root under which the certificate's full-chain file is located.
    /// </summary>
    private readonly IAcmeStoragePaths _storagePaths;
    private readonly ILogger<CertificateCaStateOrchestrator> _logger;

    public CertificateCaStateOrchestrator(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICertificateAuthorityProviderRegistry providerRegistry,
        ICertificateCaStateService caStates,
        IAcmeStoragePaths storagePaths,
        ILogger<CertificateCaStateOrchestrator> logger)
    {
        _dbFactory = dbFactory;
        _providerRegistry = providerRegistry;
        _caStates = caStates;
        _storagePaths = storagePaths;
        _logger = logger;
    }

    /// <summary>Returns the cached CA state for a certificate without refreshing.</summary>
    public async Task<CertificateCaState?> GetAsync(Guid certificateId, CancellationToken ct = default)
    {
        // Reads only the cached row through the state service and never contacts the CA.
        return await _caStates.FindByCertificateIdAsync(certificateId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Seeds a <c>not_revoked</c> baseline for a freshly ordered certificate (only when no row exists and the
    /// provider cannot read certificate status).
    /// </summary>
    /// <param name="certificateId">Certificate catalogue row id.</param>
    /// <param name="caProfileBackendId">Backend resolved for the order, if known.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task SeedInitialStateAsync(Guid certificateId, Guid? caProfileBackendId, CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            throw new ArgumentException("certificateId is required.", nameof(certificateId));
        }

        // An existing row, from an earlier refresh or revocation, is never overwritten by the
        // seed, so calling this twice is harmless.
        if (await _caStates.FindByCertificateIdAsync(certificateId, ct).ConfigureAwait(false) is not null)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        CertificateEntity? material = await db.Certificates
            .AsNoTracking()
            .Include(x => x.CertificateRequest)
            .FirstOrDefaultAsync(x => x.Id == certificateId, ct)
            .ConfigureAwait(false);

        // Unlike the refresh and revoke paths, a missing certificate or request ends the seed
        // silently instead of throwing.
        if (material?.CertificateRequest is null)
        {
            return;
        }

        CertificateRequestEntity request = material.CertificateRequest;

        // An explicitly passed backend id takes precedence over the one recorded on the request;
        // both may be null and are then passed to the resolver as null.
        Guid? backendUsed = caProfileBackendId ?? request.IdCaProfileBackendUsed;

        CaProfileBackendEntity? backend = await CertificateAuthorityOrchestrator.TryResolveCatalogueBackendAsync(
                db,
                request.IdCaProfile,
                backendUsed,
                ct)
            .ConfigureAwait(false);

        if (backend is null)
        {
            return;
        }

        // The backfill runs whether or not a baseline is written, so a seed call can also record
        // the request's backend.
        await BackfillCaProfileBackendUsedIfMissingAsync(db, request.Id, request.IdCaProfileBackendUsed, backend.Id, ct).ConfigureAwait(false);

        SystemCaDefinition systemCa = SystemCaCatalog.GetRequired(backend.SystemCaKind);
        ICertificateAuthorityProvider provider = _providerRegistry.Get(systemCa.ProviderKind);

        // When the provider can read status, no row is written here and the state appears only
        // once a refresh runs.
        if (!provider.SupportsCertificateStatusRead)
        {
            // Providers without an automated status reader get a not_revoked baseline.
            DateTime nowSeed = DateTime.UtcNow;
            // NextCheckAtUtc is left null, and LastCheckedAtUtc is set to the seed time although
            // no CA was queried.
            await _caStates.UpsertAsync(
                new UpsertCertificateCaStateRequest(
                    certificateId,
                    backend.Id,
                    systemCa.ProviderKind.ToStorageValue(),
                    CaCertificateStatusKind.Valid.ToStorageValue(),
                    RevokedAtUtc: null,
                    RevocationReason: null,
                    LastCheckedAtUtc: nowSeed,
                    LastCheckError: null,
                    NextCheckAtUtc: null),
                ct)
                .ConfigureAwait(false);

            return;
        }
    }

    /// <summary>
    /// Calls the CA provider to refresh status for a certificate and persists the result.
    /// </summary>
    public async Task<CertificateCaState> RefreshAsync(Guid certificateId, CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            throw new ArgumentException("certificateId is required.", nameof(certificateId));
        }

        (CertificateEntity material, CaProfileBackendEntity backend) =
            await LoadMaterialAndBackendAsync(certificateId, ct).ConfigureAwait(false);

        // A missing certificate, request, backend, storage path or chain file throws from the
        // loaders before the provider is called; only the provider call below is guarded.
        string fullChainPem = ReadFullChainPem(material);
        CaCertificateStatusRequest statusRequest = new(
            material.Id,
            material.PrimaryDNSName,
            fullChainPem,
            material.NotAfterUtc);

        SystemCaDefinition systemCa = SystemCaCatalog.GetRequired(backend.SystemCaKind);
        ICertificateAuthorityProvider provider = _providerRegistry.Get(systemCa.ProviderKind);

        CaCertificateStatusOutcome outcome;
        // Any exception from the provider, cancellation included, is logged and turned into a
        // failed outcome, so the cache still records the attempt.
        try
        {
            outcome = await provider.GetCertificateStatusAsync(statusRequest, backend, caProfile: null, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CA status refresh failed for certificate {CertificateId}.", certificateId);
            outcome = CaCertificateStatusOutcome.Fail(
                "The certificate authority status check could not be completed.");
        }

        DateTime nowUtc = DateTime.UtcNow;
        // The previous row is read after the provider call, and only its NextCheckAtUtc feeds the
        // backoff.
        CertificateCaState? previous = await _caStates.FindByCertificateIdAsync(certificateId, ct)
            .ConfigureAwait(false);

        DateTime nextCheckAtUtc = ComputeNextCheckAtUtc(previous?.NextCheckAtUtc, outcome.Succeeded, nowUtc);

        // A failed check stores "unknown"; CertificateCaStateService keeps an already revoked row
        // revoked, so a failing refresh cannot clear a recorded revocation.
        string statusKind = outcome.Succeeded
            ? outcome.StatusKind.ToStorageValue()
            : "unknown";

        // The error text is either the provider's message or the generic message set in the catch
        // above.
        string? lastCheckError = outcome.Succeeded ? null : outcome.ErrorMessage;

        UpsertCertificateCaStateRequest upsert = new(
            certificateId,
            backend.Id,
            systemCa.ProviderKind.ToStorageValue(),
            statusKind,
            outcome.RevokedAtUtc,
            outcome.RevocationReason,
            nowUtc,
            lastCheckError,
            nextCheckAtUtc);

        // Returns the row as persisted, which follows the upsert rules rather than the raw
        // outcome.
        return await _caStates.UpsertAsync(upsert, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes at the CA and records the revoked status. Throws when the CA revocation does not succeed.
    /// </summary>
    public async Task<CertificateCaState> RevokeAsync(
        Guid certificateId,
        string revocationReason,
        CancellationToken ct = default)
    {
        // Provider errors come back as a failed outcome rather than an exception, so this check is
        // what turns them into an InvalidOperationException; nothing is written to the cache on
        // failure.
        CaRevocationOutcome outcome = await PerformRevocationAtCaAsync(certificateId, revocationReason, ct)
            .ConfigureAwait(false);

        if (!outcome.Succeeded)
        {
            throw new InvalidOperationException(outcome.ErrorMessage ?? "The certificate could not be revoked at the certificate authority.");
        }

        // Recording loads the certificate and backend again, so it can still throw if either can
        // no longer be found after the CA has revoked.
        return await RecordConfirmedRevocationAtCaAsync(certificateId, revocationReason, outcome, ct)
            .ConfigureAwait(false);
    }

    /// <summary>Persists a successful CA revocation outcome (after <see cref="PerformRevocationAtCaAsync"/>).</summary>
    public async Task<CertificateCaState> RecordConfirmedRevocationAtCaAsync(
        Guid certificateId,
        string revocationReason,
        CaRevocationOutcome outcome,
        CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            throw new ArgumentException("certificateId is required.", nameof(certificateId));
        }

        // Keeps a failed attempt from being recorded as revoked; callers pass the outcome of a
        // successful PerformRevocationAtCaAsync.
        if (!outcome.Succeeded)
        {
            throw new ArgumentException("Revocation outcome must be successful.", nameof(outcome));
        }

        DateTime nowUtc = DateTime.UtcNow;
        CertificateCaState? previous = await _caStates.FindByCertificateIdAsync(certificateId, ct).ConfigureAwait(false);
        // A confirmed revocation counts as a successful check, so the next check is scheduled 24
        // hours from now.
        DateTime nextCheckAtUtc = ComputeNextCheckAtUtc(previous?.NextCheckAtUtc, succeeded: true, nowUtc);

        (_, CaProfileBackendEntity backend) = await LoadMaterialAndBackendAsync(certificateId, ct).ConfigureAwait(false);
        SystemCaDefinition systemCa = SystemCaCatalog.GetRequired(backend.SystemCaKind);

        // Stores the caller's revocationReason, not any reason the provider returned, alongside
        // the provider's RevokedAtUtc, and clears any earlier check error.
        UpsertCertificateCaStateRequest upsert = new(
            certificateId,
            backend.Id,
            systemCa.ProviderKind.ToStorageValue(),
            CaCertificateStatusKind.Revoked.ToStorageValue(),
            outcome.RevokedAtUtc,
            revocationReason,
            nowUtc,
            LastCheckError: null,
            nextCheckAtUtc);

        return await _caStates.UpsertAsync(upsert, ct).ConfigureAwait(false);
    }

    /// <summary>Sends the revocation request to the issuing CA without updating the local cache row.</summary>
    public async Task<CaRevocationOutcome> PerformRevocationAtCaAsync(
        Guid certificateId,
        string revocationReason,
        CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            throw new ArgumentException("certificateId is required.", nameof(certificateId));
        }

        (CertificateEntity material, CaProfileBackendEntity backend) =
            await LoadMaterialAndBackendAsync(certificateId, ct).ConfigureAwait(false);

        SystemCaDefinition systemCa = SystemCaCatalog.GetRequired(backend.SystemCaKind);
        ICertificateAuthorityProvider provider = _providerRegistry.Get(systemCa.ProviderKind);

        // The chain file is read before the try, so a missing or invalid file throws instead of
        // producing a failed outcome.
        string fullChainPem = ReadFullChainPem(material);
        CaRevocationRequest revokeRequest = new(
            material.Id,
            material.PrimaryDNSName,
            fullChainPem,
            revocationReason);

        // Provider exceptions, cancellation included, are logged with the exception and replaced
        // by a generic failed outcome, so callers see only that message.
        try
        {
            return await provider.RevokeAsync(revokeRequest, backend, caProfile: null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CA revocation failed for certificate {CertificateId}.", certificateId);
            return CaRevocationOutcome.Fail("The certificate could not be revoked at the certificate authority.");
        }
    }

    /// <summary>
    /// Exponential backoff for status checks: base 1h, cap 24h; a success schedules the next check 24h out.
    /// </summary>
    private static DateTime ComputeNextCheckAtUtc(DateTime? previousNextCheckAtUtc, bool succeeded, DateTime utcNow)
    {
        // Success always resets to a fixed 24-hour interval, whatever failures came before.
        if (succeeded)
        {
            return utcNow.AddHours(24);
        }

        TimeSpan baseInterval = TimeSpan.FromHours(1);
        // The previous interval runs from now to the previously scheduled check, so time already
        // elapsed shrinks it; no previous schedule counts as the 1-hour base.
        TimeSpan previousInterval = previousNextCheckAtUtc.HasValue
            ? previousNextCheckAtUtc.Value - utcNow
            : baseInterval;

        // A schedule in the past or under an hour away is raised to the base, so a failure never
        // schedules less than 2 hours out.
        if (previousInterval < baseInterval)
        {
            previousInterval = baseInterval;
        }

        // Examples: a previous check 3h ahead gives 6h, none gives 2h, and 20h ahead gives 40h,
        // capped to 24h. Right after a success (about 24h ahead) a failure therefore also lands
        // about 24h out.
        TimeSpan doubled = TimeSpan.FromTicks(Math.Min(previousInterval.Ticks * 2, TimeSpan.FromHours(24).Ticks));
        return utcNow.Add(doubled);
    }

    /// <summary>
    /// Shared by the refresh, perform-revocation and record paths; unlike the seed, every missing
    /// piece throws InvalidOperationException. The certificate is read without tracking, and the
    /// context is disposed on return.
    /// </summary>
    private async Task<(CertificateEntity Material, CaProfileBackendEntity Backend)>
        LoadMaterialAndBackendAsync(Guid certificateId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        CertificateEntity? material = await db.Certificates
            .AsNoTracking()
            .Include(x => x.CertificateRequest)
            .FirstOrDefaultAsync(x => x.Id == certificateId, ct)
            .ConfigureAwait(false);

        if (material is null)
        {
            throw new InvalidOperationException("Certificate was not found.");
        }

        CertificateRequestEntity? request = material.CertificateRequest;
        if (request is null)
        {
            throw new InvalidOperationException("Certificate request was not found.");
        }

        // Resolution uses only the request's recorded backend and CA profile; this path takes no
        // caller override.
        CaProfileBackendEntity? backend = await CertificateAuthorityOrchestrator.TryResolveCatalogueBackendAsync(
                db,
                request.IdCaProfile,
                request.IdCaProfileBackendUsed,
                ct)
            .ConfigureAwait(false);

        if (backend is null)
        {
            throw new InvalidOperationException("This certificate does not have a recorded CA backend.");
        }

        // Runs on every load but writes only when the request has no recorded backend.
        await BackfillCaProfileBackendUsedIfMissingAsync(
            db,
            request.Id,
            request.IdCaProfileBackendUsed,
            backend.Id,
            ct).ConfigureAwait(false);

        return (material, backend);
    }

    /// <summary>
    /// Persists the resolved backend when <c>IdCaProfileBackendUsed</c> is still null.
    /// </summary>
    private static async Task BackfillCaProfileBackendUsedIfMissingAsync(
        AlreLioDbContext db,
        Guid requestId,
        Guid? currentBackendUsed,
        Guid resolvedBackendId,
        CancellationToken ct)
    {
        // A null or empty recorded backend counts as missing, and an empty resolved id is never
        // written.
        if (currentBackendUsed is not null && currentBackendUsed != Guid.Empty)
        {
            return;
        }

        if (resolvedBackendId == Guid.Empty)
        {
            return;
        }

        try
        {
            // The filter repeats the null check, so a value set by someone else since the read is
            // not overwritten.
            await db.CertificateRequests
                .Where(r => r.Id == requestId && r.IdCaProfileBackendUsed == null)
                .ExecuteUpdateAsync(s =>
                    s.SetProperty(r => r.IdCaProfileBackendUsed, resolvedBackendId),
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Fallback when the set-based update throws NotSupportedException or
            // InvalidOperationException: load a tracked row with the same null filter, set it and
            // save it through the same context.
            CertificateRequestEntity? request = await db.CertificateRequests
                .FirstOrDefaultAsync(r => r.Id == requestId && r.IdCaProfileBackendUsed == null, ct)
                .ConfigureAwait(false);

            // The row is gone or already filled in, so there is nothing to do.
            if (request is null)
            {
                return;
            }

            request.IdCaProfileBackendUsed = resolvedBackendId;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    private string ReadFullChainPem(CertificateEntity material)
    {
        // Each failure here throws InvalidOperationException, which both refresh and
        // perform-revocation let reach the caller.
        if (string.IsNullOrWhiteSpace(material.StorageRelativePath))
        {
            throw new InvalidOperationException("No storage path is available for this certificate.");
        }

        string storageRoot = _storagePaths.GetResolvedStoragePath();
        // The relative path is joined to the resolved storage root by CertificateStoragePaths.
        string fullChainPath = CertificateStoragePaths.FullChainPath(storageRoot, material.StorageRelativePath!);

        if (!File.Exists(fullChainPath))
        {
            throw new InvalidOperationException("The certificate chain file was not found on disk for this certificate.");
        }

        string pem = File.ReadAllText(fullChainPath);
        // Only checks for a PEM certificate marker; the full text, with any further certificates,
        // is passed to the provider unparsed.
        if (string.IsNullOrWhiteSpace(pem) || !pem.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The stored certificate chain file is empty or invalid.");
        }

        return pem;
    }
}
