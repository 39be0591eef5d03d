/*
 * Carries one init-only setting: how many days events are kept.
 */
namespace AlreLio.Data.Persistence.Host;

public sealed class TaskRetentionOptions
{
    public int EventRetentionDays { get; init; }
}
