/*
 * Writes fixed, structured log messages for RIPE Atlas activity. Each method passes named
 * placeholders to the logger so values such as the measurement id, target and counts stay separate
 * fields. API and HTTP failures log at error level, a failed stop request at warning level, and
 * measurement lifecycle steps at information level.
 */
namespace AlreLio.Atlas.Ripe;

using Microsoft.Extensions.Logging;

/// <summary>
/// Operator-facing logs for API failures and limited measurement lifecycle messages.
/// </summary>
internal static class RipeAtlasOperatorLog
{
    /// <summary>
    /// Error-level log for any failure described only by text, such as an unreachable API, a failed
    /// probe lookup, or a measurement with no usable results.
    /// </summary>
    internal static void CommunicationFailed(ILogger logger, string reason)
    {
        logger.LogError("RIPE Atlas communication failed: {Reason}.", reason);
    }

    /// <summary>
    /// Error-level log for a non-success HTTP status, given as its numeric code with the mapped
    /// operator message.
    /// </summary>
    internal static void HttpRequestFailed(ILogger logger, int statusCode, string reason)
    {
        logger.LogError("RIPE Atlas HTTP request failed with status {StatusCode}: {Reason}.", statusCode, reason);
    }

    /// <summary>
    /// Written once per create request, after the measurement id has been parsed.
    /// </summary>
    internal static void MeasurementSubmitted(
        ILogger logger,
        int msmId,
        string targetIpv4,
        int requestedProbeCount)
    {
        logger.LogInformation(
            "RIPE Atlas measurement {MsmId} started for target {TargetIpv4} with {RequestedProbeCount} requested probes.",
            msmId,
            targetIpv4,
            requestedProbeCount);
    }

    /// <summary>
    /// Reports how many distinct probes had reported against how many were scheduled when the stop
    /// request succeeded or found the measurement already gone.
    /// </summary>
    internal static void MeasurementStoppedAfterSufficientResults(
        ILogger logger,
        int msmId,
        string targetIpv4,
        int reportingProbeCount,
        int probesScheduled)
    {
        logger.LogInformation(
            "RIPE Atlas measurement {MsmId} for target {TargetIpv4} stopped after {ReportingProbeCount}/{ProbesScheduled} assigned probes reported.",
            msmId,
            targetIpv4,
            reportingProbeCount,
            probesScheduled);
    }

    /// <summary>
    /// Warning only, because a failed stop does not stop results from being delivered.
    /// </summary>
    internal static void MeasurementStopRequestFailed(ILogger logger, int msmId, string reason)
    {
        logger.LogWarning(
            "RIPE Atlas measurement {MsmId} could not be stopped after sufficient probe results: {Reason}.",
            msmId,
            reason);
    }

    /// <summary>
    /// Written when the wait limit was reached and only some probes succeeded, after the partial
    /// results were delivered.
    /// </summary>
    internal static void MeasurementCompletedWithPartialResultsAtWaitLimit(
        ILogger logger,
        int msmId,
        string targetIpv4,
        int successfulProbeCount,
        int probesScheduled)
    {
        logger.LogInformation(
            "RIPE Atlas measurement {MsmId} for target {TargetIpv4} reached the wait limit; using {SuccessfulProbeCount} probe result(s) (scheduled {ProbesScheduled}).",
            msmId,
            targetIpv4,
            successfulProbeCount,
            probesScheduled);
    }
}
