/*
 * Reads the stored log lines of one task whose sequence is above a given value, in ascending
 * sequence order, as untracked projections. Each call opens and disposes its own context from the
 * factory, so no state is kept between calls.
 */
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Agent;

internal sealed class AlreLioTaskLogQuery : IAlreLioTaskLogQuery
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AlreLioTaskLogQuery(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<AlreLioTaskLogLine>> ListAfterSequenceAsync(Guid taskId, int afterSequence, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.TaskLogEntries
            .AsNoTracking()
            .Where(e => e.IdAlreLioTask == taskId && e.Sequence > afterSequence)
            .OrderBy(e => e.Sequence)
            .Select(e => new AlreLioTaskLogLine
            {
                Sequence = e.Sequence,
                Kind = e.Kind,
                Text = e.Text,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }
}
