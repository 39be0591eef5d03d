/*
 * Response shapes for stored measurement plans: a list item carries only the plan hash and entry
 * counts, and a detail carries the full entry list. The section-kind helper lets callers tell
 * path-trace entries apart from the others by their SectionKind string.
 */
namespace AlreLio.Shared.Api.Atlas;

public sealed class AtlasMeasurementPlanListItemResponse
{
    public required Guid AgentId { get; init; }

    public required string AgentName { get; init; }

    public string? PopName { get; init; }

    public required string PlanHash { get; init; }

    public required int EntryCount { get; init; }

    public required int PathTraceEntryCount { get; init; }

    /// <summary>
    /// Carried as a string rather than a DateTime, so its format is whatever the producer writes;
    /// nothing here parses it.
    /// </summary>
    public required string PersistedAtUtc { get; init; }
}

public sealed class AtlasMeasurementPlanDetailResponse
{
    public required Guid AgentId { get; init; }

    public required string AgentName { get; init; }

    public string? PopName { get; init; }

    public required string PlanHash { get; init; }

    public required string PersistedAtUtc { get; init; }

    public required IReadOnlyList<AtlasMeasurementPlanEntryResponse> Entries { get; init; }
}

public sealed class AtlasMeasurementPlanEntryResponse
{
    public required string TestKey { get; init; }

    public required Persistence.Atlas.AtlasProtocolKind ProtocolKind { get; init; }

    public required Persistence.Atlas.AtlasIpVersionKind IpVersionKind { get; init; }

    public required string TargetHost { get; init; }

    public int? TargetPort { get; init; }

    public required int IntervalSeconds { get; init; }

    public string? SectionKind { get; init; }

    public Guid? PathRoundId { get; init; }

    public required bool IsPathTrace { get; init; }
}

public static class AtlasMeasurementPlanSectionKinds
{
    public const string PathTrace = "path_trace";

    /// <summary>
    /// IsPathTraceSection treats this value the same as PathTrace.
    /// </summary>
    public const string LegacyPathAnalysis = "path_analysis";

    /// <summary>
    /// Ordinal comparison is case-sensitive, so "Path_Trace" gives false. A null kind also gives
    /// false, because string.Equals returns false when exactly one operand is null.
    /// </summary>
    public static bool IsPathTraceSection(string? sectionKind)
    {
        return string.Equals(sectionKind, PathTrace, StringComparison.Ordinal)
               || string.Equals(sectionKind, LegacyPathAnalysis, StringComparison.Ordinal);
    }
}
