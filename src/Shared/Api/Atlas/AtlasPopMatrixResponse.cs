/*
 * Shape of a POP-to-POP matrix: Pops lists the POPs, and each cell links a source and a target POP
 * by id. A cell holds nullable RTT and loss values and integer sample and failure counts.
 */
namespace AlreLio.Shared.Api.Atlas;

public sealed class AtlasPopMatrixResponse
{
    /// <summary>
    /// Both lists default to empty arrays, so a response built without them has empty lists, not
    /// null ones.
    /// </summary>
    public IReadOnlyList<AtlasPopMatrixPopItem> Pops { get; init; } = Array.Empty<AtlasPopMatrixPopItem>();

    public IReadOnlyList<AtlasPopMatrixCell> Cells { get; init; } = Array.Empty<AtlasPopMatrixCell>();
}

public sealed class AtlasPopMatrixPopItem
{
    public Guid Id { get; init; }

    public required string Name { get; init; }
}

public sealed class AtlasPopMatrixCell
{
    public Guid SourcePopId { get; init; }

    public Guid TargetPopId { get; init; }

    public double? AvgRttMs { get; init; }

    public double? PathTraceRttMs { get; init; }

    public double? PathTraceLossPercent { get; init; }

    public double? LatestIcmpTcpRttMs { get; init; }

    public int SampleCount { get; init; }

    public int FailureCount { get; init; }
}
