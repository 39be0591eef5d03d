/*
 * Looks up a hop IPv4 address, finds the device it belongs to, and returns that device's aliases,
 * hostnames and geolocation. FindByHopIpAsync checks the input and loads the matching row. It then
 * takes the device id from the row's canonical pointer, or the row's own id, and loads the device
 * row plus every row pointing at it in one query. Hop IPs and hostnames are merged across those
 * rows, but geolocation comes only from the device row through MapGeolocation.
 */
using System.Net;
using System.Net.Sockets;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Admin device detail resolved from any member IPv4 alias.
/// </summary>
public sealed class AtlasHopDeviceDetailService : IAtlasHopDeviceDetailService
{
	private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

	/// <inheritdoc cref="IAtlasHopDeviceDetailService" />
	public AtlasHopDeviceDetailService(IDbContextFactory<AlreLioDbContext> dbFactory)
	{
		_dbFactory = dbFactory;
	}

	/// <inheritdoc />
	public async Task<AtlasHopDeviceDetailResponse?> FindByHopIpAsync(string hopIp, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(hopIp))
		{
			throw new ArgumentException("Hop IP is required.");
		}

		var trimmed = hopIp.Trim();
		// IPv6 text parses but fails the family check, so "::1" throws here rather than returning
		// null.
		if (!IPAddress.TryParse(trimmed, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
		{
			throw new ArgumentException("Hop IP must be a valid IPv4 address.");
		}

		await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		var anchorRow = await db.AtlasTracerouteHopGeos.AsNoTracking()
			.FirstOrDefaultAsync(x => x.HopIp == trimmed, cancellationToken).ConfigureAwait(false);
		if (anchorRow is null)
		{
			return null;
		}

		var deviceId = AtlasHopDeviceGeoRules.ResolveDeviceId(anchorRow);
		var memberRows = await db.AtlasTracerouteHopGeos.AsNoTracking()
			.Where(x => x.Id == deviceId || x.IdCanonicalTracerouteHopGeo == deviceId)
			.OrderBy(x => x.HopIp)
			.ToListAsync(cancellationToken).ConfigureAwait(false);

		// Null when the alias points at an id that has no row, and the caller then gets null as
		// for an unknown IP.
		var deviceRow = memberRows.FirstOrDefault(x => x.Id == deviceId);
		if (deviceRow is null)
		{
			return null;
		}

		// Sorts again in memory with ordinal comparison, so the order does not depend on the
		// database's sort.
		var hopIps = memberRows
			.Select(x => x.HopIp)
			.Distinct(StringComparer.Ordinal)
			.OrderBy(x => x, StringComparer.Ordinal)
			.ToList();

		// Hostnames dedupe ignoring case, and the first spelling in hop IP order is kept, so
		// "Core1" and "core1" give one entry.
		var hostnames = memberRows
			.Select(x => x.Hostname)
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.Select(x => x!.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToList();

		return new AtlasHopDeviceDetailResponse
		{
			DeviceId = deviceId,
			CanonicalHopIp = deviceRow.HopIp,
			HopIps = hopIps,
			Hostnames = hostnames,
			Geolocation = MapGeolocation(deviceRow),
		};
	}

	private static AtlasHopDeviceGeolocationResponse? MapGeolocation(AtlasTracerouteHopGeoEntity deviceRow)
	{
		// Both coordinates are required; a row with only latitude yields no geolocation at all,
		// even when city or ASN are set.
		if (deviceRow.Latitude is null || deviceRow.Longitude is null)
		{
			return null;
		}

		return new AtlasHopDeviceGeolocationResponse
		{
			Latitude = deviceRow.Latitude,
			Longitude = deviceRow.Longitude,
			City = deviceRow.City,
			CountryCode = deviceRow.CountryCode,
			RefinementStatusKind = deviceRow.RefinementStatusKind,
			GeoRadiusKm = deviceRow.GeoRadiusKm,
			SampleCount = deviceRow.SampleCount,
			Asn = deviceRow.Asn,
			CarrierKind = deviceRow.CarrierKind,
			ResolvedAtUtc = deviceRow.ResolvedAtUtc,
		};
	}
}
