/*
 * Locates a single IPv4 target by running up to four RIPE Atlas ping phases. First comes a
 * worldwide discovery, unless countries can be taken from a search area instead. Then a refinement
 * limited to the leading countries, then up to two geographic refinements that use probes chosen
 * inside a bounding box around the best-ranked probes. After each phase its samples are merged
 * into one sample per probe, keeping the lowest RTT. Probe IDs from discovery, refinement and
 * refinement2 are collected so the geographic phases exclude them. Measurement IDs and merged
 * samples go to optional savers after every phase. A resume record lets a caller re-attach to
 * measurements already submitted instead of creating new ones.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

internal static class AtlasRipeHopGeoMeasurementWorkflow
{
    /// <summary>
    /// The options record is built positionally, so these arguments must stay in the same order as
    /// its constructor parameters; swapping two ints here would compile and silently exchange probe
    /// counts.
    /// </summary>
    internal static AtlasRipeHopGeoWorkflowOptions BuildOptions(AtlasConfig config)
    {
        return new AtlasRipeHopGeoWorkflowOptions(
            config.RipeWorldProbeCount,
            config.RipeRefinementProbeCount,
            config.RipeRefinement2ProbeCount,
            config.RipeRefinement3ProbeCount,
            config.RipeLeadingCountryCount,
            config.RipeGeoRefinementTopProbeCount,
            config.RipeGeoRefinementBboxPaddingKm,
            config.RipeGeoRefinementBboxExpandStepKm,
            config.RipeDiscoveryCountrySpreadEnabled);
    }

    /// <summary>
    /// This overload passes no catalog cache, resume record, savers, search area or logger. Without
    /// a cache both geographic refinements return null and the search-area shortcut is unavailable,
    /// so only discovery and the country refinement can run.
    /// </summary>
    internal static Task<RipeAtlasPingMeasurementResult> RunDiscoveryAndRefinementAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        string targetIpv4,
        AtlasRipeHopGeoWorkflowOptions options,
        RipeAtlasMeasurementPollOptions pollOptions,
        CancellationToken cancellationToken = default)
    {
        return RunDiscoveryAndRefinementAsync(
            measurementClient,
            probeCatalogCache: null,
            credentials,
            targetIpv4,
            options,
            pollOptions,
            resume: null,
            saveProgressAsync: null,
            savePhaseSamplesAsync: null,
            refinementSearchArea: null,
            forceWorldwideDiscovery: false,
            logger: null,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns one result whose MsmId belongs to the last phase that ran and whose Samples hold the
    /// merged best sample per probe across all phases. Throws ArgumentException for a blank target
    /// and ArgumentNullException for a null client, credentials, poll options or options.
    /// </summary>
    internal static async Task<RipeAtlasPingMeasurementResult> RunDiscoveryAndRefinementAsync(
        IRipeAtlasMeasurementClient measurementClient,
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        RipeAtlasCredentials credentials,
        string targetIpv4,
        AtlasRipeHopGeoWorkflowOptions options,
        RipeAtlasMeasurementPollOptions pollOptions,
        AtlasRipeHopGeoWorkflowResume? resume,
        AtlasRipeHopGeoWorkflowProgressSaver? saveProgressAsync,
        AtlasRipeHopGeoWorkflowPhaseSampleSaver? savePhaseSamplesAsync,
        AtlasRipeHopGeoSearchArea? refinementSearchArea,
        bool forceWorldwideDiscovery,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetIpv4))
        {
            throw new ArgumentException("Target IPv4 is required.", nameof(targetIpv4));
        }

        ArgumentNullException.ThrowIfNull(measurementClient);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(pollOptions);
        ArgumentNullException.ThrowIfNull(options);

        // The target is trimmed once, so measurement descriptions and every built result carry the
        // same string.
        var normalizedTarget = targetIpv4.Trim();
        // Receives the probe IDs from discovery, refinement and refinement2. It is later passed as
        // the exclusion set for geographic probe selection.
        var usedProbeIds = new HashSet<int>();
        var mergedSamples = new List<RipeAtlasProbePingSample>();
        // This lookup stays null without a cache, and every helper below accepts that null.
        // GroupBy with First keeps the first record for a repeated probe ID, where a plain
        // ToDictionary would throw on the duplicate key.
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId = null;
        if (probeCatalogCache is not null)
        {
            var catalogRecords = await probeCatalogCache.ListConnectedProbesAsync(credentials, cancellationToken).ConfigureAwait(false);
            catalogByProbeId = catalogRecords
                .GroupBy(static p => p.ProbeId)
                .ToDictionary(static g => g.Key, static g => g.First());
        }

        // Stays null when discovery is skipped in favour of the search area. Later saves then pass
        // null for discovery, and SaveProgressAsync keeps whatever discovery ID the resume record
        // already holds.
        int? latestPhaseMsmId = null;
        IReadOnlyList<string> leadingCountries;
        // A positive resume discovery ID takes precedence over both the search-area shortcut and
        // forceWorldwideDiscovery. The existing measurement is awaited rather than a new one being
        // submitted, because RunOrResumePhaseAsync receives that ID.
        if (resume?.DiscoveryMsmId is { } discoveryMsmId and > 0)
        {
            var discoveryResult = await RunOrResumePhaseAsync(
                measurementClient,
                credentials,
                normalizedTarget,
                discoveryMsmId,
                $"AlreLio hop geo {normalizedTarget} discovery",
                options.WorldProbeCount,
                RipeAtlasProbeSelectionKind.Area,
                "WW",
                options.DiscoveryCountrySpreadEnabled,
                pollOptions,
                BuildEarlyPhaseSampleSaver(savePhaseSamplesAsync, mergedSamples),
                cancellationToken).ConfigureAwait(false);
            // The order matters: probes are recorded, samples merged and the ID stored before
            // saving. This ensures the persisted state already contains this phase when leading
            // countries are derived.
            TrackUsedProbes(discoveryResult.Samples, usedProbeIds);
            mergedSamples = MergeProbeSamples(mergedSamples, discoveryResult.Samples);
            latestPhaseMsmId = discoveryResult.MsmId;
            await SaveProgressAsync(
                saveProgressAsync,
                savePhaseSamplesAsync,
                resume,
                latestPhaseMsmId,
                refinementMsmId: null,
                refinement2MsmId: null,
                refinement3MsmId: null,
                mergedSamples,
                latestPhaseMsmId,
                cancellationToken).ConfigureAwait(false);
            leadingCountries = ListLeadingCountriesFromDiscoverySamples(
                discoveryResult.Samples,
                catalogByProbeId,
                options);
        }
        else if (!forceWorldwideDiscovery
                 && TryResolveLeadingCountriesFromSearchArea(
                     refinementSearchArea,
                     catalogByProbeId,
                     options,
                     logger,
                     normalizedTarget,
                     out leadingCountries))
        {
        }
        else
        {
            // Reaching here with a search area means the shortcut did not apply. Either worldwide
            // discovery was forced, the catalog was missing or empty, or the area produced no
            // countries, so the fallback is logged before submitting discovery.
            if (refinementSearchArea is not null && logger is not null)
            {
                AtlasHopGeoTriangulationOperatorLog.RipeSearchAreaFallbackToDiscovery(logger, normalizedTarget);
            }

            // This is the same discovery request as the resume branch: an Area selection over "WW"
            // with the world probe count and the configured country-spread flag. The difference is
            // that it always submits a new measurement.
            var discoveryResult = await RunOrResumePhaseAsync(
                measurementClient,
                credentials,
                normalizedTarget,
                resumeMsmId: null,
                $"AlreLio hop geo {normalizedTarget} discovery",
                options.WorldProbeCount,
                RipeAtlasProbeSelectionKind.Area,
                "WW",
                options.DiscoveryCountrySpreadEnabled,
                pollOptions,
                BuildEarlyPhaseSampleSaver(savePhaseSamplesAsync, mergedSamples),
                cancellationToken).ConfigureAwait(false);
            TrackUsedProbes(discoveryResult.Samples, usedProbeIds);
            mergedSamples = MergeProbeSamples(mergedSamples, discoveryResult.Samples);
            latestPhaseMsmId = discoveryResult.MsmId;
            await SaveProgressAsync(
                saveProgressAsync,
                savePhaseSamplesAsync,
                resume,
                latestPhaseMsmId,
                refinementMsmId: null,
                refinement2MsmId: null,
                refinement3MsmId: null,
                mergedSamples,
                latestPhaseMsmId,
                cancellationToken).ConfigureAwait(false);
            leadingCountries = ListLeadingCountriesFromDiscoverySamples(
                discoveryResult.Samples,
                catalogByProbeId,
                options);
        }

        // The discovery-derived list is kept separately because refinement2 narrowing falls back
        // to it, while the refinement list may instead come from the search area.
        var discoveryLeadingCountries = leadingCountries;
        var refinementLeadingCountries = ResolveRefinementLeadingCountries(
            refinementSearchArea,
            catalogByProbeId,
            leadingCountries,
            mergedSamples,
            options);

        // With no country to refine into, the result is returned immediately. MsmId falls back to
        // 0 if no discovery ID was recorded.
        if (refinementLeadingCountries.Count == 0)
        {
            return BuildResult(normalizedTarget, latestPhaseMsmId ?? 0, mergedSamples);
        }

        // The country refinement selects probes by comma-joined country codes, for example
        // "DE,FR,NL", with country spread off. The early saver snapshots mergedSamples before this
        // phase, so partial saves still include discovery samples.
        var refinementResult = await RunOrResumePhaseAsync(
            measurementClient,
            credentials,
            normalizedTarget,
            resumeMsmId: resume?.RefinementMsmId,
            $"AlreLio hop geo {normalizedTarget} refinement",
            options.RefinementProbeCount,
            RipeAtlasProbeSelectionKind.CountryCodes,
            string.Join(",", refinementLeadingCountries),
            countrySpread: false,
            pollOptions,
            BuildEarlyPhaseSampleSaver(savePhaseSamplesAsync, mergedSamples),
            cancellationToken).ConfigureAwait(false);
        TrackUsedProbes(refinementResult.Samples, usedProbeIds);
        mergedSamples = MergeProbeSamples(mergedSamples, refinementResult.Samples);
        // discoveryMsmId is null on the search-area route. SaveProgressAsync then keeps the resume
        // record's discovery ID instead of clearing it.
        await SaveProgressAsync(
            saveProgressAsync,
            savePhaseSamplesAsync,
            resume,
            discoveryMsmId: latestPhaseMsmId,
            refinementMsmId: refinementResult.MsmId,
            refinement2MsmId: null,
            refinement3MsmId: null,
            mergedSamples,
            refinementResult.MsmId,
            cancellationToken).ConfigureAwait(false);

        // The check uses the resume's refinement2 ID. If refinement2 was already submitted, the
        // workflow continues and re-attaches to it even when current precision would allow
        // stopping.
        if (ShouldSkipFurtherGeographicRefinement(mergedSamples, resume?.Refinement2MsmId))
        {
            return BuildResult(normalizedTarget, refinementResult.MsmId, mergedSamples);
        }

        // Computed once from the first refinement's samples and reused for both refinement2 and
        // refinement3.
        var refinement2Countries = ListNarrowedCountries(
            refinementResult.Samples,
            catalogByProbeId,
            discoveryLeadingCountries,
            refinementSearchArea,
            options.LeadingCountryCount);

        // Geographic seeds come from the first refinement's samples, and probes used so far are
        // excluded. A null result means the phase was skipped: no probe count, no cache, no usable
        // seeds, or no probes selected.
        var refinement2Result = await RunGeographicRefinementAsync(
            measurementClient,
            probeCatalogCache,
            catalogByProbeId,
            credentials,
            normalizedTarget,
            resume?.Refinement2MsmId,
            refinementResult.Samples,
            refinement2Countries,
            $"AlreLio hop geo {normalizedTarget} refinement2",
            options.Refinement2ProbeCount,
            options,
            usedProbeIds,
            pollOptions,
            savePhaseSamplesAsync,
            mergedSamples,
            refinementSearchArea,
            cancellationToken).ConfigureAwait(false);

        // A skipped phase triggers neither merging nor a progress save, so the persisted IDs stay
        // as they were.
        if (refinement2Result is not null)
        {
            TrackUsedProbes(refinement2Result.Samples, usedProbeIds);
            mergedSamples = MergeProbeSamples(mergedSamples, refinement2Result.Samples);
            await SaveProgressAsync(
                saveProgressAsync,
                savePhaseSamplesAsync,
                resume,
                discoveryMsmId: latestPhaseMsmId,
                refinementMsmId: refinementResult.MsmId,
                refinement2MsmId: refinement2Result.MsmId,
                refinement3MsmId: null,
                mergedSamples,
                refinement2Result.MsmId,
                cancellationToken).ConfigureAwait(false);
        }

        // Refinement3 is gated the same way, keyed on the resume's refinement3 ID. The returned
        // MsmId is refinement2's when it ran, otherwise the first refinement's.
        if (ShouldSkipFurtherGeographicRefinement(mergedSamples, resume?.Refinement3MsmId))
        {
            return BuildResult(
                normalizedTarget,
                refinement2Result?.MsmId ?? refinementResult.MsmId,
                mergedSamples);
        }

        // Refinement3 seeds from both refinement phases, merged to the lowest RTT per probe;
        // discovery samples are not included. usedProbeIds already contains refinement2's probes
        // at this point, because they were added above.
        var refinement3Samples = refinement2Result is null
            ? refinementResult.Samples
            : MergeProbeSamples(refinementResult.Samples, refinement2Result.Samples);

        var refinement3Result = await RunGeographicRefinementAsync(
            measurementClient,
            probeCatalogCache,
            catalogByProbeId,
            credentials,
            normalizedTarget,
            resume?.Refinement3MsmId,
            refinement3Samples,
            refinement2Countries,
            $"AlreLio hop geo {normalizedTarget} refinement3",
            options.Refinement3ProbeCount,
            options,
            usedProbeIds,
            pollOptions,
            savePhaseSamplesAsync,
            mergedSamples,
            refinementSearchArea,
            cancellationToken).ConfigureAwait(false);

        // After refinement3, the merged samples and all four phase IDs are saved.
        if (refinement3Result is not null)
        {
            mergedSamples = MergeProbeSamples(mergedSamples, refinement3Result.Samples);
            await SaveProgressAsync(
                saveProgressAsync,
                savePhaseSamplesAsync,
                resume,
                discoveryMsmId: latestPhaseMsmId,
                refinementMsmId: refinementResult.MsmId,
                refinement2MsmId: refinement2Result?.MsmId,
                refinement3MsmId: refinement3Result.MsmId,
                mergedSamples,
                refinement3Result.MsmId,
                cancellationToken).ConfigureAwait(false);
        }

        // The final MsmId is that of the most recent phase that actually produced a result.
        var completedMsmId = refinement3Result?.MsmId
            ?? refinement2Result?.MsmId
            ?? refinementResult.MsmId;

        return BuildResult(normalizedTarget, completedMsmId, mergedSamples);
    }

    /// <summary>
    /// Skipping needs both conditions: no positive resume ID for the next phase, so 0 or null
    /// counts as absent, and a ranking verdict that the merged RTTs are already precise enough.
    /// </summary>
    private static bool ShouldSkipFurtherGeographicRefinement(
        IReadOnlyList<RipeAtlasProbePingSample> mergedSamples,
        int? resumeNextPhaseMsmId)
    {
        return (resumeNextPhaseMsmId is null or <= 0)
               && AtlasRipeProbeRanking.HasSufficientRttPrecisionToSkipGeographicRefinement(mergedSamples);
    }

    /// <summary>
    /// The narrowed list is built from the enriched refinement samples. When that is empty, it
    /// falls back to the search area's list if there is an area, otherwise to the discovery list.
    /// When an area and a non-empty catalog exist, the chosen list is then filtered through the
    /// area.
    /// </summary>
    private static IReadOnlyList<string> ListNarrowedCountries(
        IReadOnlyList<RipeAtlasProbePingSample> refinementSamples,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        IReadOnlyList<string> discoveryLeadingCountries,
        AtlasRipeHopGeoSearchArea? refinementSearchArea,
        int leadingCountryCount)
    {
        var narrowed = AtlasRipeCountryNarrowing.ListLeadingCountriesFromProbeSamples(
            AtlasRipeProbeRanking.EnrichSamples(refinementSamples, catalogByProbeId),
            leadingCountryCount);

        var countries = narrowed.Count > 0
            ? narrowed
            : refinementSearchArea is not null
                ? refinementSearchArea.ListLeadingCountriesForRefinement(catalogByProbeId, leadingCountryCount)
                : discoveryLeadingCountries;

        if (refinementSearchArea is not null && catalogByProbeId is not null && catalogByProbeId.Count > 0)
        {
            return refinementSearchArea.FilterCountries(catalogByProbeId, countries);
        }

        return countries;
    }

    /// <summary>
    /// The search area is tried first, then the discovery countries. Only when both are empty are
    /// countries recomputed from all merged samples; this recomputation reuses the discovery-sample
    /// helper.
    /// </summary>
    private static IReadOnlyList<string> ResolveRefinementLeadingCountries(
        AtlasRipeHopGeoSearchArea? refinementSearchArea,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        IReadOnlyList<string> discoveryLeadingCountries,
        IReadOnlyList<RipeAtlasProbePingSample> mergedSamples,
        AtlasRipeHopGeoWorkflowOptions options)
    {
        if (refinementSearchArea is not null)
        {
            var fromArea = refinementSearchArea.ListLeadingCountriesForRefinement(
                catalogByProbeId,
                options.LeadingCountryCount);
            if (fromArea.Count > 0)
            {
                return fromArea;
            }
        }

        if (discoveryLeadingCountries.Count > 0)
        {
            return discoveryLeadingCountries;
        }

        return ListLeadingCountriesFromDiscoverySamples(mergedSamples, catalogByProbeId, options);
    }

    /// <summary>
    /// Returns null whenever the phase cannot or need not run. A resume ID is honoured before any
    /// catalog or seed checks, so an already submitted phase is awaited even without a cache.
    /// </summary>
    private static async Task<RipeAtlasPingMeasurementResult?> RunGeographicRefinementAsync(
        IRipeAtlasMeasurementClient measurementClient,
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        RipeAtlasCredentials credentials,
        string targetIpv4,
        int? resumeMsmId,
        IReadOnlyList<RipeAtlasProbePingSample> seedSourceSamples,
        IReadOnlyList<string> allowedCountryCodes,
        string description,
        int requestedProbeCount,
        AtlasRipeHopGeoWorkflowOptions options,
        IReadOnlySet<int>? excludeProbeIds,
        RipeAtlasMeasurementPollOptions pollOptions,
        AtlasRipeHopGeoWorkflowPhaseSampleSaver? savePhaseSamplesAsync,
        IReadOnlyList<RipeAtlasProbePingSample> mergedSamplesBeforePhase,
        AtlasRipeHopGeoSearchArea? refinementSearchArea,
        CancellationToken cancellationToken)
    {
        // A zero or negative probe count disables the phase entirely, even when a resume ID
        // exists.
        if (requestedProbeCount <= 0)
        {
            return null;
        }

        // The saver is built before the resume branch so that resumed and newly submitted phases
        // both report partial samples merged with earlier phases.
        var onSamplesAvailable = BuildEarlyPhaseSampleSaver(savePhaseSamplesAsync, mergedSamplesBeforePhase);

        if (resumeMsmId is { } resumeId and > 0)
        {
            return await WaitForExistingMeasurementAsync(
                measurementClient,
                credentials,
                targetIpv4,
                resumeId,
                pollOptions,
                onSamplesAvailable,
                cancellationToken).ConfigureAwait(false);
        }

        // Seeds are the top-ranked probes from the given samples, limited to
        // GeoRefinementTopProbeCount.
        var geographicSeeds = AtlasRipeProbeRanking.ListGeographicSeedProbes(
            seedSourceSamples,
            catalogByProbeId,
            options.GeoRefinementTopProbeCount);

        // Seeds lacking coordinates or lying outside the search area are dropped.
        if (refinementSearchArea is not null)
        {
            geographicSeeds = geographicSeeds
                .Where(p => p.Latitude is { } lat && p.Longitude is { } lon
                            && refinementSearchArea.Contains(lat, lon))
                .ToList();
        }

        // The probe catalog listing needs the cache, so without one no geographic phase can be
        // built.
        if (probeCatalogCache is null)
        {
            return null;
        }

        // Without a search area the bounding box is derived from seed coordinates, so at least one
        // seed is required.
        if (refinementSearchArea is null && geographicSeeds.Count == 0)
        {
            return null;
        }

        AtlasRipeGeographicBoundingBox bbox;
        double anchorLat;
        double anchorLon;

        // With a search area, the padded box and the anchor come from the area itself. Otherwise
        // the box pads around the seed coordinates, and the anchor is the inverse-RTT-weighted
        // centroid of the seeds.
        if (refinementSearchArea is not null)
        {
            bbox = refinementSearchArea.ToRefinementBoundingBox(options.GeoRefinementBboxPaddingKm);
            (anchorLat, anchorLon) = refinementSearchArea.ComputeAnchorFromLeadingContributors();
        }
        else
        {
            // Nullable Value throws InvalidOperationException for a seed without coordinates, so
            // this path depends on every seed carrying latitude and longitude.
            var geoSeedCoordinates = geographicSeeds
                .Select(static p => (Lat: p.Latitude!.Value, Lon: p.Longitude!.Value))
                .ToList();
            bbox = AtlasRipeGeographicBoundingBox.FromSeedCoordinates(
                geoSeedCoordinates,
                options.GeoRefinementBboxPaddingKm);
            (anchorLat, anchorLon) = AtlasRipeProbeRanking.ComputeInverseRttWeightedCentroid(geographicSeeds);
        }

        var catalog = await probeCatalogCache.ListConnectedProbesAsync(credentials, cancellationToken)
            .ConfigureAwait(false);

        // An empty country list becomes null rather than an empty set when passed to the selector.
        var allowedCountries = allowedCountryCodes.Count > 0
            ? new HashSet<string>(allowedCountryCodes, StringComparer.OrdinalIgnoreCase)
            : null;

        // Allowed countries are narrowed to those the area accepts. If the filter removes every
        // one, the unfiltered set is kept. For example, {DE, FR} filtered to nothing stays {DE,
        // FR}.
        if (refinementSearchArea is not null
            && catalogByProbeId is not null
            && allowedCountries is not null)
        {
            var filtered = refinementSearchArea.FilterCountries(catalogByProbeId, allowedCountryCodes);
            allowedCountries = filtered.Count > 0
                ? new HashSet<string>(filtered, StringComparer.OrdinalIgnoreCase)
                : allowedCountries;
        }

        // The selector receives the box, the requested count, the exclusions, the expand step and
        // the anchor. The full connected-probe list is used here, not the ID lookup.
        var refinementProbeIds = AtlasRipeGeographicProbeSelector.SelectProbes(
            catalog,
            bbox,
            requestedProbeCount,
            excludeProbeIds,
            options.GeoRefinementBboxExpandStepKm,
            anchorLat,
            anchorLon,
            allowedCountries);

        // When no probe qualifies, the phase is reported as skipped instead of submitting an empty
        // measurement.
        if (refinementProbeIds.Count == 0)
        {
            return null;
        }

        // The selected probes are submitted by explicit ID. The requested count equals the number
        // of IDs selected, so it may be lower than requestedProbeCount.
        return await RunPhaseAsync(
            measurementClient,
            credentials,
            targetIpv4,
            description,
            refinementProbeIds.Count,
            RipeAtlasProbeSelectionKind.ProbeIds,
            string.Join(',', refinementProbeIds),
            countrySpread: false,
            pollOptions,
            onSamplesAvailable,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A positive resume ID re-attaches to that measurement, and the selection arguments are then
    /// ignored. A null or non-positive ID submits a new measurement.
    /// </summary>
    private static async Task<RipeAtlasPingMeasurementResult?> RunOrResumePhaseAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        string targetIpv4,
        int? resumeMsmId,
        string description,
        int requestedProbeCount,
        RipeAtlasProbeSelectionKind probeSelectionKind,
        string probeSelectionValue,
        bool countrySpread,
        RipeAtlasMeasurementPollOptions pollOptions,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable,
        CancellationToken cancellationToken)
    {
        if (resumeMsmId is { } id and > 0)
        {
            return await WaitForExistingMeasurementAsync(
                    measurementClient,
                    credentials,
                    targetIpv4,
                    id,
                    pollOptions,
                    onSamplesAvailable,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return await RunPhaseAsync(
            measurementClient,
            credentials,
            targetIpv4,
            description,
            requestedProbeCount,
            probeSelectionKind,
            probeSelectionValue,
            countrySpread,
            pollOptions,
            onSamplesAvailable,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// CompletedAtUtc is stamped when the result is built, not taken from any measurement.
    /// </summary>
    private static RipeAtlasPingMeasurementResult BuildResult(
        string targetIpv4,
        int msmId,
        IReadOnlyList<RipeAtlasProbePingSample> samples)
    {
        return new RipeAtlasPingMeasurementResult
        {
            MsmId = msmId,
            TargetIpv4 = targetIpv4,
            CompletedAtUtc = DateTime.UtcNow,
            Samples = samples,
        };
    }

    private static void TrackUsedProbes(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        ISet<int> usedProbeIds)
    {
        foreach (var sample in samples)
        {
            usedProbeIds.Add(sample.ProbeId);
        }
    }

    /// <summary>
    /// Each phase ID falls back to the resume record's value when null, so saving never erases an
    /// ID recorded earlier. For example, resume Refinement2MsmId 42 plus a null argument still
    /// saves 42. Progress is saved before the samples.
    /// </summary>
    private static async Task SaveProgressAsync(
        AtlasRipeHopGeoWorkflowProgressSaver? saveProgressAsync,
        AtlasRipeHopGeoWorkflowPhaseSampleSaver? savePhaseSamplesAsync,
        AtlasRipeHopGeoWorkflowResume? resume,
        int? discoveryMsmId,
        int? refinementMsmId,
        int? refinement2MsmId,
        int? refinement3MsmId,
        IReadOnlyList<RipeAtlasProbePingSample> mergedSamples,
        int? latestPhaseMsmId,
        CancellationToken cancellationToken)
    {
        if (saveProgressAsync is not null)
        {
            await saveProgressAsync(
                    new AtlasRipeHopGeoWorkflowResume
                    {
                        DiscoveryMsmId = discoveryMsmId ?? resume?.DiscoveryMsmId,
                        RefinementMsmId = refinementMsmId ?? resume?.RefinementMsmId,
                        Refinement2MsmId = refinement2MsmId ?? resume?.Refinement2MsmId,
                        Refinement3MsmId = refinement3MsmId ?? resume?.Refinement3MsmId,
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (savePhaseSamplesAsync is not null)
        {
            await savePhaseSamplesAsync(mergedSamples, latestPhaseMsmId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps one sample per probe, preferring the lowest RTT, and treats a missing RTT as infinity.
    /// For example, for probe 7, existing 35.0 and new 28.5 keeps 28.5; existing null and new 40
    /// keeps 40; both null keeps the existing one. Equal RTTs keep the earlier sample. The result
    /// is always a new list.
    /// </summary>
    private static List<RipeAtlasProbePingSample> MergeProbeSamples(
        IReadOnlyList<RipeAtlasProbePingSample> existingSamples,
        IReadOnlyList<RipeAtlasProbePingSample> newSamples)
    {
        var byProbe = new Dictionary<int, RipeAtlasProbePingSample>();
        foreach (var sample in existingSamples.Concat(newSamples))
        {
            if (!byProbe.TryGetValue(sample.ProbeId, out var existing))
            {
                byProbe[sample.ProbeId] = sample;
                continue;
            }

            var newRtt = sample.RttMs ?? double.PositiveInfinity;
            var existingRtt = existing.RttMs ?? double.PositiveInfinity;
            if (newRtt < existingRtt)
            {
                byProbe[sample.ProbeId] = sample;
            }
        }

        return byProbe.Values.ToList();
    }

    private static async Task<RipeAtlasPingMeasurementResult> RunPhaseAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        string targetIpv4,
        string description,
        int requestedProbeCount,
        RipeAtlasProbeSelectionKind probeSelectionKind,
        string probeSelectionValue,
        bool countrySpread,
        RipeAtlasMeasurementPollOptions pollOptions,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable,
        CancellationToken cancellationToken)
    {
        // HRT data is not requested, and probes are kept after completion.
        var command = new RipeAtlasMeasurementCommand(
            credentials,
            targetIpv4,
            description,
            requestedProbeCount,
            probeSelectionKind,
            probeSelectionValue,
            IncludeHrtData: false,
            KeepProbesAfterCompletion: true,
            CountrySpread: countrySpread);

        RipeAtlasPingMeasurementResult? result = null;
        // The result is set only by the completion callback. If the client returns without
        // invoking it, the null check below throws RipeAtlasMeasurementFailedException.
        await measurementClient.SubmitAndNotifyAsync(
                command,
                (completed, ct) =>
                {
                    result = completed;
                    return Task.CompletedTask;
                },
                pollOptions,
                onSamplesAvailable,
                cancellationToken)
            .ConfigureAwait(false);

        return result
               ?? throw new RipeAtlasMeasurementFailedException("RIPE Atlas hop geo measurement returned no result.");
    }

    /// <summary>
    /// Polls a measurement submitted earlier by ID and captures its completion the same way
    /// RunPhaseAsync does, throwing if no result was delivered.
    /// </summary>
    private static async Task<RipeAtlasPingMeasurementResult> WaitForExistingMeasurementAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        string targetIpv4,
        int msmId,
        RipeAtlasMeasurementPollOptions pollOptions,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable,
        CancellationToken cancellationToken)
    {
        RipeAtlasPingMeasurementResult? result = null;
        await measurementClient.WaitForCompletionAsync(
                credentials,
                msmId,
                targetIpv4,
                (completed, ct) =>
                {
                    result = completed;
                    return Task.CompletedTask;
                },
                pollOptions,
                onSamplesAvailable,
                cancellationToken)
            .ConfigureAwait(false);

        return result
               ?? throw new RipeAtlasMeasurementFailedException("RIPE Atlas hop geo measurement returned no result.");
    }

    /// <summary>
    /// Returns null without a phase saver, so the client gets no partial-sample callback. Otherwise
    /// each partial result is merged onto the pre-phase samples and saved under that phase's MsmId.
    /// </summary>
    private static RipeAtlasMeasurementSamplesAvailableCallback? BuildEarlyPhaseSampleSaver(
        AtlasRipeHopGeoWorkflowPhaseSampleSaver? savePhaseSamplesAsync,
        IReadOnlyList<RipeAtlasProbePingSample> mergedSamplesBeforePhase)
    {
        if (savePhaseSamplesAsync is null)
        {
            return null;
        }

        return async (result, cancellationToken) =>
        {
            // The captured list is a snapshot of the samples before the phase. The main method
            // reassigns mergedSamples to new lists instead of mutating it, so this list never
            // changes.
            var merged = MergeProbeSamples(mergedSamplesBeforePhase, result.Samples);
            await savePhaseSamplesAsync(merged, result.MsmId, cancellationToken).ConfigureAwait(false);
        };
    }

    /// <summary>
    /// Returns false when there is no area, no catalog or an empty catalog, or when the area yields
    /// no countries. On success it logs the skipped discovery with the area's effective radius.
    /// </summary>
    private static bool TryResolveLeadingCountriesFromSearchArea(
        AtlasRipeHopGeoSearchArea? refinementSearchArea,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        AtlasRipeHopGeoWorkflowOptions options,
        Microsoft.Extensions.Logging.ILogger? logger,
        string targetIpv4,
        out IReadOnlyList<string> leadingCountries)
    {
        // The out parameter is assigned up front because it must hold a value on every return
        // path.
        leadingCountries = Array.Empty<string>();
        if (refinementSearchArea is null || catalogByProbeId is null || catalogByProbeId.Count == 0)
        {
            return false;
        }

        leadingCountries = refinementSearchArea.ListLeadingCountriesForRefinement(
            catalogByProbeId,
            options.LeadingCountryCount);
        if (leadingCountries.Count == 0)
        {
            return false;
        }

        if (logger is not null)
        {
            AtlasHopGeoTriangulationOperatorLog.RipeSkippedDiscoveryUsingSearchArea(
                logger,
                targetIpv4,
                refinementSearchArea.EffectiveRadiusKm);
        }

        return true;
    }

    /// <summary>
    /// Samples are enriched from the catalog, reduced to the top geographic seeds, and their
    /// countries ranked up to LeadingCountryCount.
    /// </summary>
    private static IReadOnlyList<string> ListLeadingCountriesFromDiscoverySamples(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        AtlasRipeHopGeoWorkflowOptions options)
    {
        var geoSeeds = AtlasRipeProbeRanking.ListGeographicSeedProbes(
            AtlasRipeProbeRanking.EnrichSamples(samples, catalogByProbeId),
            catalogByProbeId,
            options.GeoRefinementTopProbeCount);

        return AtlasRipeCountryNarrowing.ListLeadingCountriesFromProbeSamples(
            geoSeeds,
            options.LeadingCountryCount);
    }
}
