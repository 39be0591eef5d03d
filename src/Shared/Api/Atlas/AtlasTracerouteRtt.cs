using System.Collections.Generic;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// Traceroute RTT semantics: <see cref="AtlasTracerouteHopItem.RttMs"/> is cumulative path delay at that hop.
/// End-to-end path RTT is the maximum hop RTT along the path, not the final hop's value.
/// </summary>
public static class AtlasTracerouteRtt
{
    /// <summary>
    /// Resolves end-to-end RTT from parsed hops (max cumulative hop RTT). Returns <paramref name="fallbackRttMs"/> when hops are missing.
    /// </summary>
    public static double? ResolveEndToEndRttMs(
        IReadOnlyList<AtlasTracerouteHopItem>? hops,
        double? fallbackRttMs = null)
    {
        // With no hops the caller's fallback is the only evidence, so it passes through unchanged,
        // including null.
        if (hops is null || hops.Count == 0)
        {
            return fallbackRttMs;
        }

        double? maxRttMs = null;
        foreach (var hop in hops)
        {
            // Null, zero and negative hop RTTs are skipped, so unanswered hops never lower the
            // result. Example: hops 12, null, 30, 25 give 30, not the final 25.
            if (hop.RttMs is > 0 && (maxRttMs is null || hop.RttMs.Value > maxRttMs.Value))
            {
                maxRttMs = hop.RttMs;
            }
        }

        // When every hop lacks a positive RTT, the fallback is returned rather than zero.
        return maxRttMs ?? fallbackRttMs;
    }

    /// <summary>
    /// Success-only resolver: a leg RTT above zero wins, then the last hop's RTT; a failed result
    /// yields null.
    /// </summary>
    public static double? ResolveEndToEndRttMs(AtlasProbeResultItem result)
    {
        if (result.StatusKind != AtlasProbeStatusKind.Success)
        {
            return null;
        }

        if (result.RttMs is > 0)
        {
            return result.RttMs;
        }

        if (result.Hops is null || result.Hops.Count == 0)
        {
            return null;
        }

        var lastHop = result.Hops[^1];
        // Here the final hop is used, not the maximum; a zero or missing value gives null.
        return lastHop.RttMs is > 0 ? lastHop.RttMs : null;
    }

    /// <summary>
    /// End-to-end path RTT for one matrix leg: max cumulative hop RTT (traceroute) or ping RTT.
    /// On traceroute failure, uses the max cumulative hop RTT from the parsed hops.
    /// </summary>
    public static double? ResolvePathTraceLegRttMs(AtlasProbeResultItem result)
    {
        if (result.StatusKind == AtlasProbeStatusKind.Success)
        {
            return ResolveEndToEndRttMs(result);
        }

        // Failed legs have no trusted leg RTT, so the maximum cumulative hop RTT from the partial
        // table is used.
        return ResolveEndToEndRttMs(result.Hops);
    }

    /// <summary>
    /// Path loss percent for trace-out semantics: on failure, prefer per-hop loss from the traceroute table,
    /// then fall back to leg-level loss when hops are sparse.
    /// </summary>
    public static double? ResolvePathTraceLegLossPercent(AtlasProbeResultItem result)
    {
        if (result.StatusKind == AtlasProbeStatusKind.Success)
        {
            return result.LossPercent;
        }

        var maxHopLoss = ResolveMaxHopLossPercent(result.Hops);
        // A zero maximum is treated as no evidence, so the leg-level loss is used instead.
        if (maxHopLoss is > 0)
        {
            return maxHopLoss;
        }

        return result.LossPercent;
    }

    public static double? ResolveMaxHopLossPercent(IReadOnlyList<AtlasTracerouteHopItem>? hops)
    {
        if (hops is null || hops.Count == 0)
        {
            return null;
        }

        double? maxLoss = null;
        foreach (var hop in hops)
        {
            // Zero and null hop losses are skipped; if every hop reports zero, the result is null,
            // not 0.
            if (hop.LossPercent is > 0 && (maxLoss is null || hop.LossPercent.Value > maxLoss.Value))
            {
                maxLoss = hop.LossPercent;
            }
        }

        return maxLoss;
    }
}
