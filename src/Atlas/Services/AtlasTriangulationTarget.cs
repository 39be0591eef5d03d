/*
 * A triangulation target is a kind plus the one identifier that kind uses. The factories fill only
 * the matching field, while the positional constructor allows any combination. TargetKindLabel
 * maps each kind to a lowercase string.
 */
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed record AtlasTriangulationTarget(
    AtlasTriangulationTargetKind TargetKind,
    Guid? IdAtlasPop = null,
    Guid? IdAgent = null,
    string? TargetIp = null)
{
    public static AtlasTriangulationTarget ForPop(Guid idAtlasPop) =>
        new(AtlasTriangulationTargetKind.Pop, idAtlasPop);

    public static AtlasTriangulationTarget ForTracerouteHop(string targetIp) =>
        new(AtlasTriangulationTargetKind.TracerouteHop, TargetIp: targetIp);

    public static AtlasTriangulationTarget ForAgent(Guid idAgent) =>
        new(AtlasTriangulationTargetKind.Agent, IdAgent: idAgent);

    /// <summary>
    /// ManualIp has a label but no factory. Any undefined enum value throws instead of getting a
    /// label.
    /// </summary>
    internal string TargetKindLabel => TargetKind switch
    {
        AtlasTriangulationTargetKind.Pop => "pop",
        AtlasTriangulationTargetKind.Agent => "agent",
        AtlasTriangulationTargetKind.TracerouteHop => "traceroute_hop",
        AtlasTriangulationTargetKind.ManualIp => "manual_ip",
        _ => throw new ArgumentOutOfRangeException(nameof(TargetKind))
    };
}
