/*
 * Schedules a two-way trace between agents; both PoP ids are optional.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasPathTraceScheduler
{
    Task ScheduleBidirectionalTraceAsync(Guid fromAgentId, Guid toAgentId, Guid? fromPopId = null, Guid? toPopId = null, CancellationToken cancellationToken = default);
}
