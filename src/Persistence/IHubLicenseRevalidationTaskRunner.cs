/*
 * Runs license revalidation, either a full run or a scheduled tick. Each has an async form and a
 * blocking form. A full run records who requested it and why.
 */
namespace AlreLio.Persistence;

public interface IHubLicenseRevalidationTaskRunner
{
    Task RunFullRevalidationAsync(string requestedBy, string trigger, CancellationToken cancellationToken = default);
    Task RunScheduledTickAsync(CancellationToken cancellationToken = default);
    void RunFullRevalidation(string requestedBy, string trigger, CancellationToken cancellationToken = default);
    void RunScheduledTick(CancellationToken cancellationToken = default);
}

/// <summary>
/// String values intended for the trigger argument of RunFullRevalidation and
/// RunFullRevalidationAsync.
/// </summary>
public static class LicensingRevalidateTriggers
{
    public const string Startup = "startup";
    public const string Scheduled = "scheduled";
    public const string Manual = "manual";
    public const string PostBindingChange = "post_binding_change";
}
