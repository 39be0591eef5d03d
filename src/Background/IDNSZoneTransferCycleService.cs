/*
 * Contract for running one DNS zone-transfer cycle with a given interval.
 */
namespace AlreLio.Background;

public interface IDNSZoneTransferCycleService
{
    void RunCycle(int intervalSeconds, CancellationToken ct = default);
}
