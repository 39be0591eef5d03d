/*
 * Checks a batch of probe results and returns the message for the first rule broken, or null when
 * every result passes; an empty result list passes.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>Validation for probe result ingest requests.</summary>
public static class AtlasProbeResultValidation
{
    public static string? Validate(AtlasProbeResultBatchRequest? batch)
    {
        if (batch is null) return "Probe results payload is required.";
        foreach (var result in batch.Results)
        {
            // Null values skip their check, so an RTT of 0 fails while a missing RTT does not.
            if (result.RttMs is { } rtt && rtt <= 0) return "RTT must be a positive number when provided.";
            if (result.LossPercent is { } loss && (loss < 0 || loss > 100))
                return "Packet loss must be between 0 and 100 percent when provided.";
        }

        return null;
    }
}
