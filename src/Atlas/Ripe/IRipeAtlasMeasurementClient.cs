/*
 * Declares how RIPE Atlas ping measurements are submitted, followed until completion and queried
 * for the latest per-probe samples. The two delegates both receive a
 * RipeAtlasPingMeasurementResult and a cancellation token.
 */
namespace AlreLio.Atlas.Ripe;

/// <summary>Invoked when a RIPE Atlas measurement completes.</summary>
public delegate Task RipeAtlasMeasurementCompletedCallback(
    RipeAtlasPingMeasurementResult result,
    CancellationToken cancellationToken);

/// <summary>Invoked when measurement results are queryable.</summary>
public delegate Task RipeAtlasMeasurementSamplesAvailableCallback(
    RipeAtlasPingMeasurementResult result,
    CancellationToken cancellationToken);

public interface IRipeAtlasMeasurementClient
{
    Task<RipeAtlasMeasurementSubmission> SubmitAsync(
        RipeAtlasMeasurementCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the credentials, measurement id and target IPv4 directly rather than a command; the
    /// poll options and the samples-available callback may be left null.
    /// </summary>
    Task WaitForCompletionAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        string targetIpv4,
        RipeAtlasMeasurementCompletedCallback onComplete,
        RipeAtlasMeasurementPollOptions? pollOptions = null,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same callback, poll options and samples callback as WaitForCompletionAsync, but
    /// gets its inputs from a command.
    /// </summary>
    Task SubmitAndNotifyAsync(
        RipeAtlasMeasurementCommand command,
        RipeAtlasMeasurementCompletedCallback onComplete,
        RipeAtlasMeasurementPollOptions? pollOptions = null,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RipeAtlasProbePingSample>> ListLatestPingSamplesAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        RipeAtlasLatestSamplesOptions? options = null,
        CancellationToken cancellationToken = default);
}
