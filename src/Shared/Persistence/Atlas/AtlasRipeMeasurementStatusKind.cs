namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>State of a RIPE Atlas measurement request; stored as queued, polling, completed or failed.</summary>
public enum AtlasRipeMeasurementStatusKind
{
    Queued = 0,
    Polling = 1,
    Completed = 2,
    Failed = 3,
}
