/*
 * Labels PoP-pair trace legs with one canonical direction and turns stored results back into the
 * caller's from/to order. ForLeg labels a single leg, and ShouldOrientLegsForPopRequest tests
 * whether a request runs against canonical order. The two Orient methods use that test to swap
 * paired traces or list-item fields, so that Outbound always means from→to for the requester.
 */
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// PoP-pair traces use one canonical leg direction: lower PoP id → higher PoP id is <see cref="AtlasPathDirectionKind.Outbound"/>.
/// </summary>
internal static class AtlasPathTraceCanonicalDirection
{
    public static AtlasPathDirectionKind ForLeg(Guid sourcePopId, Guid targetPopId)
    {
        // Equal ids give CompareTo 0, so a leg whose source and target are the same PoP is
        // labelled Return.
        return sourcePopId.CompareTo(targetPopId) < 0
            ? AtlasPathDirectionKind.Outbound
            : AtlasPathDirectionKind.Return;
    }

    /// <summary>
    /// The request needs reorienting only when from sorts after to; equal ids never swap, and
    /// ForLeg labels that leg Return.
    /// </summary>
    public static bool ShouldOrientLegsForPopRequest(Guid fromPopId, Guid toPopId) =>
        fromPopId.CompareTo(toPopId) > 0;

    public static (AtlasPathTraceResponse Outbound, AtlasPathTraceResponse ReturnPath) OrientTracesForPopRequest(
        Guid fromPopId,
        Guid toPopId,
        AtlasPathTraceResponse outbound,
        AtlasPathTraceResponse returnPath)
    {
        if (!ShouldOrientLegsForPopRequest(fromPopId, toPopId))
        {
            return (outbound, returnPath);
        }

        // Example: if A sorts before B and the request is from B to A, the stored Return leg (B→A)
        // is handed back as Outbound.
        return (returnPath, outbound);
    }

    public static AtlasPathBetweenPopsTraceRunListItemResponse OrientListItemForPopRequest(
        Guid fromPopId,
        Guid toPopId,
        AtlasPathBetweenPopsTraceRunListItemResponse item)
    {
        if (!ShouldOrientLegsForPopRequest(fromPopId, toPopId))
        {
            return item;
        }

        // Every per-leg field swaps in pairs, while CapturedAtUtc and PathRoundId are shared by
        // both legs and are copied unchanged. Any property added to the response must be listed
        // here, or it is lost when orienting.
        return new AtlasPathBetweenPopsTraceRunListItemResponse
        {
            SourceAgentId = item.TargetAgentId,
            TargetAgentId = item.SourceAgentId,
            CapturedAtUtc = item.CapturedAtUtc,
            OutboundTraceId = item.ReturnTraceId,
            ReturnTraceId = item.OutboundTraceId,
            OutboundStatusKind = item.ReturnStatusKind,
            ReturnStatusKind = item.OutboundStatusKind,
            OutboundRttMs = item.ReturnRttMs,
            ReturnRttMs = item.OutboundRttMs,
            OutboundLossPercent = item.ReturnLossPercent,
            ReturnLossPercent = item.OutboundLossPercent,
            OutboundHopCount = item.ReturnHopCount,
            ReturnHopCount = item.OutboundHopCount,
            PathRoundId = item.PathRoundId,
        };
    }
}
