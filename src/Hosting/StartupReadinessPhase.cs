/*
 * Startup stages in order: starting, then licensing revalidation, then ready.
 */
namespace AlreLio.Hosting;

public enum StartupReadinessPhase
{
    Starting = 0,
    LicensingRevalidation,
    Ready
}
