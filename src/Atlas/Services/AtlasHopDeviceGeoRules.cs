using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Device-scoped geo rules for fused hop IPs (IPv4 aliases grouped by device).
/// </summary>
internal static partial class AtlasHopDeviceGeoRules
{
	/// <summary>
	/// Drift above this distance (for example 12 km between stored and unified points) makes a
	/// mesh-only complete estimate worth reapplying with RIPE rows.
	/// </summary>
	internal const double UnifiedRttReapplyDistanceThresholdKm = 10.0;

	/// <summary>
	/// Returns true when <paramref name="row"/> is a stored device canonical (no canonical pointer).
	/// </summary>
	public static bool IsDeviceRow(AtlasTracerouteHopGeoEntity row)
	{
		return row.IdCanonicalTracerouteHopGeo is null;
	}

	/// <summary>
	/// Resolves the stored device row id for an alias or returns the row id for a device row.
	/// </summary>
	public static Guid ResolveDeviceId(AtlasTracerouteHopGeoEntity row)
	{
		// Alias rows point at their device; device rows have no pointer and are their own device.
		return row.IdCanonicalTracerouteHopGeo ?? row.Id;
	}

	/// <summary>
	/// Clears persisted device geo estimate.
	/// </summary>
	public static void ClearHopGeoEstimate(AtlasTracerouteHopGeoEntity hop, DateTime utcNow)
	{
		hop.Latitude = null;
		hop.Longitude = null;
		hop.GeoRadiusKm = null;
		hop.City = null;
		hop.CountryCode = null;
		hop.ResolvedAtUtc = null;
		// Clearing the estimate also requeues refinement, so a cleared row is picked up again
		// rather than left as finished.
		hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
		hop.UpdatedAtUtc = utcNow;
	}

	/// <summary>
	/// Clears geo fields on an alias row only when it is not a device canonical.
	/// </summary>
	public static void ClearAliasGeoFields(AtlasTracerouteHopGeoEntity alias, DateTime utcNow)
	{
		// Device rows hold the shared estimate for all aliases, so clearing through this path must
		// never wipe them.
		if (IsDeviceRow(alias))
		{
			return;
		}

		ClearHopGeoEstimate(alias, utcNow);
	}

	/// <summary>
	/// Detaches a row from its device canonical pointer.
	/// </summary>
	public static void UnlinkFromDevice(AtlasTracerouteHopGeoEntity row, DateTime utcNow)
	{
		row.IdCanonicalTracerouteHopGeo = null;
		row.UpdatedAtUtc = utcNow;
	}

	/// <summary>
	/// Unlinks a cluster member and clears stale geo estimate when detached from its device.
	/// </summary>
	public static void SplitClusterMember(AtlasTracerouteHopGeoEntity row, DateTime utcNow)
	{
		// The estimate is cleared while the row is still linked, then unlinked; the split member
		// starts queued with no inherited position.
		ClearHopGeoEstimate(row, utcNow);
		UnlinkFromDevice(row, utcNow);
	}

	/// <summary>
	/// Resolves the persisted device row for geo writes (estimate, refinement status, resolve timestamp).
	/// </summary>
	public static AtlasTracerouteHopGeoEntity ResolveGeoWriteTarget(
		AtlasTracerouteHopGeoEntity row,
		IReadOnlyDictionary<Guid, AtlasTracerouteHopGeoEntity>? canonicalById = null)
	{
		if (row.IdCanonicalTracerouteHopGeo is not { } canonicalId)
		{
			return row;
		}

		// Without the lookup, or when the canonical is not in it, writes fall back to the alias
		// row itself.
		if (canonicalById is not null && canonicalById.TryGetValue(canonicalId, out var canonical))
		{
			return canonical;
		}

		return row;
	}

	/// <summary>
	/// Resolves the persisted device row for geo writes (estimate, refinement status, resolve timestamp).
	/// </summary>
	public static async Task<AtlasTracerouteHopGeoEntity> ResolveGeoWriteTargetAsync(
		AlreLioDbContext db,
		AtlasTracerouteHopGeoEntity row,
		CancellationToken cancellationToken = default)
	{
		if (row.IdCanonicalTracerouteHopGeo is not { } canonicalId)
		{
			return row;
		}

		var canonical = await db.AtlasTracerouteHopGeos
			.FirstOrDefaultAsync(x => x.Id == canonicalId, cancellationToken)
			.ConfigureAwait(false);

		// A dangling canonical pointer falls back to the alias row instead of failing the write.
		return canonical ?? row;
	}

	/// <summary>
	/// True when the row has stored coordinates (latitude and longitude both set).
	/// </summary>
	internal static bool HasAppliedCoordinateEstimate(AtlasTracerouteHopGeoEntity row)
	{
		return row.Latitude is not null && row.Longitude is not null;
	}

	/// <summary>
	/// True when the row is registered complete (status 3) and has stored coordinates.
	/// </summary>
	internal static bool HasRegisteredCompleteEstimate(AtlasTracerouteHopGeoEntity row)
	{
		return row.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete && HasAppliedCoordinateEstimate(row);
	}

	/// <summary>
	/// True when the device row has a complete RTT estimate backed by all three standard mesh stripes
	/// (<see cref="AtlasRttTriangulationRegistrationKind.ReadyComplete"/>).
	/// </summary>
	internal static bool HasStableCompleteMeshRttEstimate(AtlasTracerouteHopGeoEntity geoRow)
	{
		return HasRegisteredCompleteEstimate(geoRow);
	}

	/// <summary>
	/// True when at least one contributing geo batch comes from the RIPE stripe.
	/// </summary>
	internal static bool StoredSamplesIncludeRipe(IReadOnlyList<AtlasTriangulationContributorObserverBatch> batches)
	{
		return batches.Any(b => string.Equals(b.ProbeSourceKind, "ripe", StringComparison.Ordinal));
	}

	/// <summary>
	/// True when at least one best-RTT row comes from the RIPE stripe.
	/// </summary>
	internal static bool StoredSamplesIncludeRipe(IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows)
	{
		return bestRows.Any(b => string.Equals(b.ProbeSourceKind, "ripe", StringComparison.Ordinal));
	}

	/// <summary>
	/// True when RIPE would be required by the spread gate but no RIPE row is stored in the best-RTT pool.
	/// Drives the RIPE queue; retriangulation rules (consolidation, etc.) must not override this signal.
	/// </summary>
	internal static bool RequiresRipeSpreadGateWithoutStoredRipeSamples(
		IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
		AlreLio.Shared.Configuration.AtlasConfig atlasConfig)
	{
		var uplink = AtlasHopGeoBestProbeRttSpreadRipeGate.EvaluateFromBestRows(bestRows, atlasConfig);
		// RIPE is only signalled when the gate requires it and no RIPE best-RTT row is stored yet;
		// once one exists the queue signal drops.
		return uplink.RequiresRipe && !StoredSamplesIncludeRipe(bestRows);
	}

	/// <summary>
	/// Whether the spread gate allows adding RIPE to the measurement queue for this hop.
	/// </summary>
	internal static bool ShouldEnqueueRipeForSpreadGateHop(
		AtlasTracerouteHopGeoEntity hop,
		IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
		AlreLio.Shared.Configuration.AtlasConfig atlasConfig)
	{
		// A registered complete estimate is final, so no RIPE work is queued even if the spread
		// gate would ask for it.
		if (HasRegisteredCompleteEstimate(hop))
		{
			return false;
		}

		return AtlasHopGeoBestProbeRttSpreadRipeGate.EvaluateFromBestRows(bestRows, atlasConfig).RequiresRipe;
	}

	/// <summary>
	/// True when the stored estimate is from mesh-only placement but RIPE rows are available to apply.
	/// </summary>
	internal static bool NeedsUnifiedRttReapplyFromMeshOnlyComplete(
		AtlasTracerouteHopGeoEntity geoRow,
		IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
		AtlasRttGeoEstimate? unifiedEstimate = null)
	{
		if (!HasStableCompleteMeshRttEstimate(geoRow) || !StoredSamplesIncludeRipe(bestRows))
		{
			return false;
		}

		// With no unified estimate to compare, the presence of RIPE rows alone is enough to
		// reapply.
		if (unifiedEstimate is null)
		{
			return true;
		}

		// A complete estimate lacking stored coordinates cannot measure drift, so reapply is
		// requested.
		if (geoRow.Latitude is not { } beforeLat
			|| geoRow.Longitude is not { } beforeLng)
		{
			return true;
		}

		var drift = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
			beforeLat,
			beforeLng,
			unifiedEstimate.Latitude,
			unifiedEstimate.Longitude);
		return drift > UnifiedRttReapplyDistanceThresholdKm;
	}

	/// <summary>
	/// Promotes a queued device row to in-progress when unified triangulation will run.
	/// </summary>
	internal static async Task<bool> MarkHopInProgressIfPendingAsync(
		AlreLioDbContext db,
		string hopIp,
		Guid? hopGeoId,
		DateTime utcNow,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(hopIp))
		{
			return false;
		}

		AtlasTracerouteHopGeoEntity? row = null;
		if (hopGeoId is not null)
		{
			row = await db.AtlasTracerouteHopGeos
				.FirstOrDefaultAsync(x => x.Id == hopGeoId.Value, cancellationToken)
				.ConfigureAwait(false);
		}

		// Falls back to lookup by trimmed IP when no id is given or the id no longer matches a
		// row.
		row ??= await db.AtlasTracerouteHopGeos
			.FirstOrDefaultAsync(x => x.HopIp == hopIp.Trim(), cancellationToken)
			.ConfigureAwait(false);
		// Only queued rows are promoted; in-progress, skipped or other states are left untouched
		// and report false.
		if (row is null || row.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending)
		{
			return false;
		}

		row.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
		row.UpdatedAtUtc = utcNow;
		// Saved immediately so the in-progress state is visible before triangulation starts.
		await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		return true;
	}

	/// <summary>
	/// Resolves the hop geo row for drain skip checks, preferring the queued device row id over alias IP.
	/// </summary>
	internal static async Task<AtlasTracerouteHopGeoEntity?> ResolveHopGeoRowAsync(
		AlreLioDbContext db,
		string hopIp,
		Guid? hopGeoId,
		CancellationToken cancellationToken = default)
	{
		if (hopGeoId is { } rowId)
		{
			var byId = await db.AtlasTracerouteHopGeos
				.FirstOrDefaultAsync(x => x.Id == rowId, cancellationToken)
				.ConfigureAwait(false);
			if (byId is not null)
			{
				return byId;
			}
		}

		if (string.IsNullOrWhiteSpace(hopIp))
		{
			return null;
		}

		return await db.AtlasTracerouteHopGeos
			.FirstOrDefaultAsync(x => x.HopIp == hopIp.Trim(), cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Drain dequeue skip: registered complete estimate on the device row (status 3 with coordinates and
	/// <see cref="AtlasRttTriangulationRegistrationKind.ReadyComplete"/>).
	/// </summary>
	internal static async Task<bool> HasRegisteredCompleteEstimateForHopAsync(
		AlreLioDbContext db,
		string hopIp,
		Guid? hopGeoId,
		CancellationToken cancellationToken = default)
	{
		var row = await ResolveHopGeoRowAsync(db, hopIp, hopGeoId, cancellationToken).ConfigureAwait(false);
		if (row is null)
		{
			return false;
		}

		// The alias may carry no estimate of its own; completeness is judged on the device row.
		var deviceRow = await ResolveGeoWriteTargetAsync(db, row, cancellationToken).ConfigureAwait(false);
		return HasRegisteredCompleteEstimate(deviceRow);
	}

	/// <summary>
	/// Refinement status after a RIPE estimate is applied: <see cref="AtlasHopRefinementStatusKind.Complete"/>
	/// when an applied or complete estimate exists or no further geo work remains for the hop, otherwise
	/// <see cref="AtlasHopRefinementStatusKind.InProgress"/>.
	/// </summary>
	internal static AtlasHopRefinementStatusKind ResolveRefinementStatusAfterRipeCoordinateApply(
		AtlasTracerouteHopGeoEntity hop,
		AtlasHopRefinementPlanOverlayStore hopRefinementOverlay)
	{
		// Order matters only for readability: every earlier branch yields Skipped, and InProgress
		// remains only for hops still active in the refinement overlay.
		if (HasAppliedCoordinateEstimate(hop))
		{
			return AtlasHopRefinementStatusKind.Complete;
		}

		if (HasRegisteredCompleteEstimate(hop))
		{
			return AtlasHopRefinementStatusKind.Complete;
		}

		if (!hopRefinementOverlay.IsActiveHop(hop.HopIp))
		{
			return AtlasHopRefinementStatusKind.Complete;
		}

		return AtlasHopRefinementStatusKind.InProgress;
	}

	/// <summary>
	/// Operator refresh keeps the hop actionable while batches are claimed.
	/// </summary>
	internal static void ForceOperatorRefinementInProgress(
		AtlasTracerouteHopGeoEntity hop,
		AtlasTracerouteHopGeoEntity writeTarget,
		DateTime utcNow)
	{
		// Rows in the None state are never pulled into refinement by an operator refresh.
		if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
		{
			hop.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
			hop.UpdatedAtUtc = utcNow;
		}

		// The device row is promoted separately when the hop is an alias, so both reflect the
		// claimed work.
		if (!ReferenceEquals(hop, writeTarget)
			&& writeTarget.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
		{
			writeTarget.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
			writeTarget.UpdatedAtUtc = utcNow;
		}
	}

	/// <summary>
	/// After a mid-flight complete-estimate claim lock clears, RIPE apply may write coordinates without
	/// setting refinement status. Promote to in-progress unless a registered complete row is present.
	/// </summary>
	internal static bool PromoteRefinementInProgressUnlessRegisteredComplete(
		AtlasTracerouteHopGeoEntity hop,
		AtlasTracerouteHopGeoEntity writeTarget,
		DateTime utcNow)
	{
		if (HasRegisteredCompleteEstimate(writeTarget))
		{
			if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
			{
				hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
				hop.UpdatedAtUtc = utcNow;
			}

			return false;
		}

		hop.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
		hop.UpdatedAtUtc = utcNow;
		return true;
	}

	/// <summary>
	/// True when RIPE apply must report skipped for a hop still queued for RIPE measurements.
	/// </summary>
	internal static async Task<bool> IsRipeHopGeoEnqueueBlockedAsync(
		AlreLioDbContext db,
		IAtlasTriangulationContributorBestRttService contributorBestRtt,
		AtlasTracerouteHopGeoEntity hop,
		string measurementHopIp,
		AlreLio.Shared.Configuration.AtlasConfig atlasConfig,
		CancellationToken cancellationToken = default)
	{
		var geoRow = await ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false);
		if (HasRegisteredCompleteEstimate(geoRow))
		{
			return true;
		}

		// A hop needing retriangulation is not blocked, even when stored samples would otherwise
		// skip RIPE.
		if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop))
		{
			return false;
		}

		return await ShouldSkipStoredSampleRipeEnqueueAsync(
				db,
				contributorBestRtt,
				geoRow,
				measurementHopIp,
				atlasConfig,
				cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// True when RIPE enqueue should be skipped because a stable complete estimate already exists for the hop
	/// and unified post-RIPE placement would not move materially, or because a skipped hop's stored estimate
	/// lies inside the best-probe disk.
	/// </summary>
	internal static async Task<bool> ShouldSkipStoredSampleRipeEnqueueAsync(
		AlreLioDbContext db,
		IAtlasTriangulationContributorBestRttService contributorBestRtt,
		AtlasTracerouteHopGeoEntity geoRow,
		string measurementHopIp,
		AlreLio.Shared.Configuration.AtlasConfig atlasConfig,
		CancellationToken cancellationToken = default)
	{
		if (HasStableCompleteMeshRttEstimate(geoRow))
		{
			var bestRows = await contributorBestRtt
				.ListForHopTargetsAsync([measurementHopIp], cancellationToken)
				.ConfigureAwait(false);

			// A mesh-only estimate that RIPE rows would move must not be skipped.
			if (NeedsUnifiedRttReapplyFromMeshOnlyComplete(geoRow, bestRows))
			{
				return false;
			}

			var uplink = AtlasHopGeoBestProbeRttSpreadRipeGate.EvaluateFromBestRows(bestRows, atlasConfig);
			if (uplink.RequiresRipe && !StoredSamplesIncludeRipe(bestRows))
			{
				return false;
			}

			return true;
		}

		// Outside the stable-complete case, only skipped rows with both coordinates can be
		// skipped, and only when the stored point lies inside the best-probe disk.
		if (geoRow.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete
			|| geoRow.Latitude is not { } storedLatitude
			|| geoRow.Longitude is not { } storedLongitude)
		{
			return false;
		}

		return !await AtlasHopGeoCompleteEstimateDiskAudit.IsStoredEstimateOutsideBestProbeDiskAsync(
			contributorBestRtt,
			db,
			measurementHopIp,
			storedLatitude,
			storedLongitude,
			cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Copies device geo fields onto a new alias instance for read hydration.
	/// </summary>
	public static AtlasTracerouteHopGeoEntity OverlayDeviceGeoForRead(
		AtlasTracerouteHopGeoEntity row,
		AtlasTracerouteHopGeoEntity device)
	{
		// A device row overlaid on itself is returned unchanged.
		if (ReferenceEquals(row, device) || row.Id == device.Id)
		{
			return row;
		}

		// Aliases with status 0 stay authoritative on the hydrated row so admin inspect shows the alias
		// resolved to its own row, not the device's state.
		if (row.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
		{
			return row;
		}

		// With no device coordinates there is nothing useful to overlay, so the alias stays as
		// stored.
		if (device.Latitude is null || device.Longitude is null)
		{
			return row;
		}

		// A new instance is built so the tracked alias entity is not modified by a read;
		// alias-specific fields win over device values where present.
		return new AtlasTracerouteHopGeoEntity
		{
			Id = row.Id,
			HopIp = row.HopIp,
			Hostname = row.Hostname ?? device.Hostname,
			NormalizedHostname = row.NormalizedHostname ?? device.NormalizedHostname,
			City = device.City,
			CountryCode = device.CountryCode,
			Latitude = device.Latitude,
			Longitude = device.Longitude,
			GeoRadiusKm = device.GeoRadiusKm,
			CarrierKind = row.CarrierKind ?? device.CarrierKind,
			RefinementStatusKind = device.RefinementStatusKind,
			SampleCount = device.SampleCount,
			Asn = row.Asn ?? device.Asn,
			IdCanonicalTracerouteHopGeo = row.IdCanonicalTracerouteHopGeo,
		};
	}
}
