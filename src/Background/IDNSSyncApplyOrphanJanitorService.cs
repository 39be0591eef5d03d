/*
 * Runs one cleanup pass, given an age threshold and optional cancellation.
 */
namespace AlreLio.Background;

public interface IDNSSyncApplyOrphanJanitorService
{
    void RunOnce(TimeSpan threshold, CancellationToken ct = default);
}
