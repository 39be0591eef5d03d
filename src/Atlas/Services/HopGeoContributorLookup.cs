/*
 * Immutable record bundling one hop-geo lookup: the requested hop IP, an optional primary geo id,
 * the effective geo entity, and the collected hop IPs and ids.
 */
using System;
using System.Collections.Generic;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

internal sealed record HopGeoContributorLookup(
    string RequestedHopIp,
    Guid? PrimaryHopGeoId,
    AtlasTracerouteHopGeoEntity EffectiveHopGeo,
    IReadOnlyList<string> HopIps,
    IReadOnlyList<Guid> HopGeoIds);
