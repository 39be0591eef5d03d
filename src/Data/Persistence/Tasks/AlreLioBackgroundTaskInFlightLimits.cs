namespace AlreLio.Data.Persistence.Tasks;

/// <summary>Limits shared by the background task queues.</summary>
public static class AlreLioBackgroundTaskInFlightLimits
{
    /// <summary>
    /// A Running task started longer ago than this is treated as abandoned by a dead worker and
    /// put back to Pending; the same 15 minutes as the other task queues.
    /// </summary>
    public static readonly TimeSpan SchedulableRunningTaskMaxAge = TimeSpan.FromMinutes(15);
}
