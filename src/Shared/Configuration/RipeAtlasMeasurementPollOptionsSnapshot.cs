namespace AlreLio.Shared.Configuration;

/// <summary>Serializable copy of RIPE measurement-poll tuning for cross-process consumers (agent never loads Server merge config).</summary>
public readonly record struct RipeAtlasMeasurementPollOptionsSnapshot(
    int PollIntervalSeconds,
    int MaxConcurrentMeasurements);
