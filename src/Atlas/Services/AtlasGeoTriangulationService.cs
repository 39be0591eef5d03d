/*
 * Refines the geographic position of the POP that an agent's mesh profile points to by
 * triangulating RTT samples, and leaves POPs with declared coordinates alone. Each entry point
 * resolves the profile and its POP, builds samples through AtlasPopGeoClickHouseTriangulation, and
 * computes an estimate. It tries the confident profile first and, while bootstrapping, falls back
 * to the provisional profile and then the hop estimator. RefinePopCoreAsync may blend the estimate
 * with the prior position and reject large jumps. It then writes position, radius, confidence,
 * country and status, syncs the representative hop and saves. Every operation opens and disposes
 * its own DbContext from the factory.
 */
using System.Diagnostics.CodeAnalysis;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

public sealed class AtlasGeoTriangulationService : IAtlasGeoTriangulationService
{
    /// <summary>
    /// Each operation creates its own context from this factory, so no context or tracked entity
    /// outlives a call.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    /// <summary>
    /// Used only as an input to BuildRttSamplesAsync when loading samples for a POP.
    /// </summary>
    private readonly IAtlasTriangulationContributorBestRttService contributorBestRtt;
    /// <summary>
    /// Supplies both triangulation profiles, the hop estimator settings and the
    /// GeoSelfHealMinShiftKm floor used by the jump guard.
    /// </summary>
    private readonly AlreLio.Shared.Configuration.AtlasConfig atlasConfig;
    private readonly Microsoft.Extensions.Logging.ILogger<AtlasGeoTriangulationService> logger;

    public AtlasGeoTriangulationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        AlreLio.Shared.Configuration.AtlasConfig atlasConfig,
        Microsoft.Extensions.Logging.ILogger<AtlasGeoTriangulationService> logger)
    {
        this.dbFactory = dbFactory;
        this.contributorBestRtt = contributorBestRtt;
        this.atlasConfig = atlasConfig;
        this.logger = logger;
    }

    /// <summary>
    /// Returns a completed task without reading its arguments or touching the database.
    /// </summary>
    public Task RecordRttSampleAsync(
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async Task<bool> RefinePopFromTriangulationSamplesAsync(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> samples,
        CancellationToken cancellationToken = default)
    {
        // The passed samples only gate the refine. If none qualifies, it returns false without
        // opening a context, and otherwise the refine reloads samples from storage rather than
        // using this list.
        if (!samples.Any(AtlasGeoTriangulationEstimator.IsTriangulationSample))
        {
            return false;
        }

        return await RefinePopCoreAsync(sourceAgentId, skipPriorBlend: false, cancellationToken).ConfigureAwait(false);
    }

    public Task<bool> RefinePopFromClickHouseSamplesAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default) =>
        RefinePopCoreAsync(sourceAgentId, skipPriorBlend: false, cancellationToken);

    /// <summary>
    /// With skipPriorBlend true, the refine skips blending and the jump guard, and clears an
    /// existing estimate instead of keeping it when nothing can be computed.
    /// </summary>
    public Task<bool> RefinePopFromClickHouseSamplesAsync(
        Guid sourceAgentId,
        bool skipPriorBlend,
        CancellationToken cancellationToken = default) =>
        RefinePopCoreAsync(sourceAgentId, skipPriorBlend, cancellationToken);

    /// <summary>
    /// Read-only path that uses no-tracking queries and never saves. It returns the raw estimate,
    /// without prior blending or the jump guard that RefinePopCoreAsync applies.
    /// </summary>
    public async Task<AtlasRttGeoEstimate?> TryComputePopEstimateAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var profile = await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == sourceAgentId, cancellationToken).ConfigureAwait(false);
        if (profile?.IdAtlasPop is null)
        {
            return null;
        }

        var pop = await db.AtlasPops
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == profile.IdAtlasPop.Value, cancellationToken).ConfigureAwait(false);
        // A POP with declared coordinates is never triangulated, so both paths stop here.
        if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
        {
            return null;
        }

        return await ComputePopEstimateAsync(db, sourceAgentId, pop, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> RefinePopCoreAsync(
        Guid sourceAgentId,
        bool skipPriorBlend,
        CancellationToken cancellationToken)
    {
        // Queries here are tracked because the POP is modified and saved through this same
        // context.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var profile = await db.AtlasAgentMeshProfiles
            .FirstOrDefaultAsync(x => x.IdAgent == sourceAgentId, cancellationToken).ConfigureAwait(false);
        if (profile?.IdAtlasPop is null)
        {
            return false;
        }

        var pop = await db.AtlasPops
            .FirstOrDefaultAsync(x => x.Id == profile.IdAtlasPop.Value, cancellationToken).ConfigureAwait(false);
        if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
        {
            return false;
        }

        var allRttSamples = await AtlasPopGeoClickHouseTriangulation
            .BuildRttSamplesAsync(db, contributorBestRtt, pop.Id, cancellationToken).ConfigureAwait(false);
        // Captured before any assignment below, so these flags describe the stored state.
        var hadSavedEstimate = AtlasPopGeoCoordinates.HasSavedTriangulationEstimate(pop);
        var hadPersistedEstimate = AtlasPopGeoCoordinates.HasPersistedTriangulationEstimate(pop);
        // With no samples the call always returns false. An existing estimate is kept unless
        // skipPriorBlend is set, in which case it is cleared and saved.
        if (allRttSamples.Count == 0)
        {
            if (ShouldPreserveTriangulationEstimate(hadSavedEstimate, hadPersistedEstimate, skipPriorBlend))
            {
                return false;
            }

            AtlasPopGeoCoordinates.ClearTriangulationEstimate(pop);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }

        // Null when none of the fallback estimators produced a result for this POP.
        var result = await ComputePopEstimateResultAsync(db, pop, allRttSamples, cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            if (ShouldPreserveTriangulationEstimate(hadSavedEstimate, hadPersistedEstimate, skipPriorBlend))
            {
                return false;
            }

            AtlasPopGeoCoordinates.ClearTriangulationEstimate(pop);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }

        var estimate = result.Estimate;
        var estimatedLat = estimate.Latitude;
        var estimatedLon = estimate.Longitude;
        // An Unknown-confidence POP's country counts as declared: it is passed to the estimator
        // and kept below unless it is blank.
        var preserveCountryFromPop = pop.PopConfidenceKind == AtlasPopConfidenceKind.Unknown;
        // Blending needs prior coordinates and an inferred country equal to the POP's country,
        // compared case-insensitively.
        var allowPriorBlend = !skipPriorBlend
            && allRttSamples.Count > 0
            && pop.EstimatedLatitude is not null
            && pop.EstimatedLongitude is not null
            && string.Equals(pop.CountryCode, estimate.InferredCountryCode, StringComparison.OrdinalIgnoreCase);

        if (allowPriorBlend &&
            pop.EstimatedLatitude is { } priorLat &&
            pop.EstimatedLongitude is { } priorLon)
        {
            var blended = AtlasGeoTriangulationCoordinateBlend.Blend(
                priorLat,
                priorLon,
                estimate.Latitude,
                estimate.Longitude,
                allRttSamples.Count);
            estimatedLat = blended.Latitude;
            estimatedLon = blended.Longitude;
        }

        // Jump guard: only runs when a persisted estimate exists and the POP is not in
        // InProgress, so provisional positions may still move freely. It compares against the
        // stored position, which is read before the new values are assigned below.
        if (!skipPriorBlend
            && hadPersistedEstimate
            && pop.GeoTriangulationStatusKind != AtlasGeoTriangulationStatusKind.InProgress
            && pop.EstimatedLatitude is { } lastLat
            && pop.EstimatedLongitude is { } lastLon)
        {
            // Measured from the stored position to the new, possibly blended, position.
            var shiftKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                lastLat,
                lastLon,
                estimatedLat,
                estimatedLon);
            // The limit is the larger of the POP's current radius and the configured floor. A null
            // radius uses the floor. With a floor of 100, a radius of 30 gives 100 and a radius of
            // 250 gives 250.
            var maxShiftKm = Math.Max(pop.GeoRadiusKm ?? atlasConfig.GeoSelfHealMinShiftKm,
                atlasConfig.GeoSelfHealMinShiftKm);
            if (shiftKm > maxShiftKm)
            {
                logger.LogInformation(
                    "Atlas POP triangulation refine rejected for POP {PopId}: computed position shifted {ShiftKm:F0} km from prior estimate (limit {MaxShiftKm:F0} km).",
                    pop.Id,
                    shiftKm,
                    maxShiftKm);
                // Returning here leaves the tracked POP unmodified, and nothing is saved because
                // the context is disposed.
                return false;
            }
        }

        pop.EstimatedLatitude = estimatedLat;
        pop.EstimatedLongitude = estimatedLon;
        pop.GeoRadiusKm = estimate.GeoRadiusKm;
        // Any accepted estimate sets High, including provisional and hop results. The next refine
        // therefore no longer treats the country as declared and overwrites it.
        pop.PopConfidenceKind = AtlasPopConfidenceKind.High;
        // Without a declared country the inferred one always replaces it. With one, the inferred
        // country only fills a blank value.
        if (!preserveCountryFromPop)
        {
            pop.CountryCode = estimate.InferredCountryCode;
        }
        else if (string.IsNullOrWhiteSpace(pop.CountryCode))
        {
            pop.CountryCode = estimate.InferredCountryCode;
        }
        // Complete only when the confident profile succeeded; provisional and hop-level
        // results leave the POP InProgress, which keeps bootstrap fallbacks enabled next
        // time.
        pop.GeoTriangulationStatusKind = result.IsFullyConfident
            ? AtlasGeoTriangulationStatusKind.Complete
            : AtlasGeoTriangulationStatusKind.InProgress;
        // Stamped only on accepted refines, not on clears or rejections.
        pop.GeoTriangulatedAtUtc = DateTime.UtcNow;

        // Runs before SaveChangesAsync on the same context, so whatever it changes there is saved
        // together with the POP.
        await AtlasPopRepresentativeHopGeoSync.TryApplyPopTriangulationToRepresentativeHopAsync(
            db,
            pop.Id,
            estimatedLat,
            estimatedLon,
            estimate.GeoRadiusKm,
            estimate.InferredCountryCode,
            sampleCount: allRttSamples.Count,
            popTriangulationComplete: result.IsFullyConfident,
            utcNow: DateTime.UtcNow,
            cancellationToken).ConfigureAwait(false);

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Loads samples for the POP and returns only the estimate, dropping the confidence flag.
    /// </summary>
    private async Task<AtlasRttGeoEstimate?> ComputePopEstimateAsync(
        AlreLioDbContext db,
        Guid sourceAgentId,
        AtlasPopEntity pop,
        CancellationToken cancellationToken)
    {
        var rttSamples = await AtlasPopGeoClickHouseTriangulation
            .BuildRttSamplesAsync(db, contributorBestRtt, pop.Id, cancellationToken).ConfigureAwait(false);
        var result = await ComputePopEstimateResultAsync(db, pop, rttSamples, cancellationToken).ConfigureAwait(false);
        return result?.Estimate;
    }

    private async Task<PopEstimateResult?> ComputePopEstimateResultAsync(
        AlreLioDbContext db,
        AtlasPopEntity pop,
        IReadOnlyList<AtlasRttTriangulationSample> allRttSamples,
        CancellationToken cancellationToken)
    {
        // An empty list skips all estimators.
        if (allRttSamples.Count == 0)
        {
            return null;
        }

        // Only Unknown-confidence POPs pass their country as declared. For example, a POP with
        // code DE and Unknown confidence passes DE, while a High-confidence one passes null.
        var declaredCountry = pop.PopConfidenceKind == AtlasPopConfidenceKind.Unknown
            ? pop.CountryCode
            : null;

        // Only this first profile yields IsFullyConfident true, which later marks the POP
        // Complete.
        var confidentProfile = AtlasRttTriangulationProfile.PopTriangulation(atlasConfig);
        var rttEstimate = AtlasRttTriangulationEstimator.Compute(
            allRttSamples,
            confidentProfile,
            declaredCountryCode: declaredCountry,
            countryInferenceSamples: allRttSamples);
        if (rttEstimate is not null)
        {
            return new PopEstimateResult(rttEstimate, IsFullyConfident: true);
        }

        // Once a POP is Complete with a saved estimate, a failed confident computation yields null
        // instead of weaker fallback estimates.
        if (!IsPopBootstrapActive(pop))
        {
            return null;
        }

        var provisionalProfile = AtlasRttTriangulationProfile.PopTriangulationProvisional(atlasConfig);
        var provisionalEstimate = AtlasRttTriangulationEstimator.Compute(
            allRttSamples,
            provisionalProfile,
            declaredCountryCode: declaredCountry,
            countryInferenceSamples: allRttSamples);
        if (provisionalEstimate is not null)
        {
            return new PopEstimateResult(provisionalEstimate, IsFullyConfident: false);
        }

        // Last fallback during bootstrap. Its result is also marked not fully confident, so the
        // POP stays InProgress.
        var hopEstimate = AtlasRttTriangulationEstimator.ComputeHop(allRttSamples, atlasConfig);
        return hopEstimate is null
            ? null
            : new PopEstimateResult(hopEstimate, IsFullyConfident: false);
    }

    /// <summary>
    /// Bootstrapping means the status is InProgress, or no triangulation
    /// estimate is saved yet.
    /// </summary>
    private static bool IsPopBootstrapActive(AtlasPopEntity pop) =>
        pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.InProgress ||
        !AtlasPopGeoCoordinates.HasSavedTriangulationEstimate(pop);

    /// <summary>
    /// Preserves only when skipPriorBlend is false and some estimate exists. For example, saved
    /// true and skip false preserves, while saved true and skip true clears.
    /// </summary>
    private static bool ShouldPreserveTriangulationEstimate(
        bool hasSavedEstimate,
        bool hasPersistedEstimate,
        bool skipPriorBlend) =>
        !skipPriorBlend && (hasSavedEstimate || hasPersistedEstimate);

    /// <summary>
    /// Pairs an estimate with whether the confident profile produced it, which selects Complete
    /// versus InProgress.
    /// </summary>
    private sealed record PopEstimateResult(
        AtlasRttGeoEstimate Estimate,
        bool IsFullyConfident);
}
