/*
 * Appends text to a task's log as one row per non-blank line, each numbered one past the task's
 * current highest sequence. Each row is saved and then published to the hub, so live subscribers
 * receive the number that was stored. A static semaphore serialises appends across all instances
 * of this class in the process. Each line is saved with its own context, so if a later line fails,
 * the earlier lines stay stored.
 */
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Agent;

internal sealed class AlreLioTaskLogWriter
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly AlreLioTaskLogHub _hub;
    private static readonly SemaphoreSlim AppendLock = new(1, 1);

    public AlreLioTaskLogWriter(IDbContextFactory<AlreLioDbContext> dbFactory, AlreLioTaskLogHub hub)
    {
        _dbFactory = dbFactory;
        _hub = hub;
    }

    public async Task AppendAsync(Guid taskId, string kind, string text, CancellationToken ct)
    {
        await AppendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var line in SplitLines(text))
            {
                await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                // The next sequence is one past the current maximum, for example 41 becomes 42; a task
                // with no rows gets 1. The read and insert are separate steps, so appends are
                // serialised to keep two writers for one task from picking the same number.
                var maxSequence = await db.TaskLogEntries
                    .AsNoTracking()
                    .Where(e => e.IdAlreLioTask == taskId)
                    .Select(e => (int?)e.Sequence)
                    .MaxAsync(ct)
                    .ConfigureAwait(false);

                var sequence = maxSequence.GetValueOrDefault() + 1;
                var entry = new AlreLioTaskLogEntryEntity
                {
                    Id = Guid.NewGuid(),
                    IdAlreLioTask = taskId,
                    Sequence = sequence,
                    Kind = kind,
                    Text = line,
                    CreatedAtUtc = DateTime.UtcNow,
                };

                db.TaskLogEntries.Add(entry);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);

                // Because publishing happens only after the save succeeds, a live line always has
                // a stored row with the same sequence for replays to find.
                _hub.PublishLine(
                    taskId,
                    new AlreLioTaskLogLine
                    {
                        Sequence = sequence,
                        Kind = kind,
                        Text = line,
                    });
            }
        }
        finally
        {
            // Releasing in finally means a failed save or a cancellation cannot leave later
            // appends waiting.
            AppendLock.Release();
        }
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        // CRLF is normalised first, trailing whitespace is trimmed and empty lines are dropped.
        // For example, "a\r\n\r\nb " gives "a" and "b", and null or empty text writes nothing.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length > 0)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// Stores the command text under the kind "command", split into lines like any other append.
    /// </summary>
    public async Task AppendCommandAsync(Guid taskId, string command, CancellationToken ct)
    {
        await AppendAsync(taskId, "command", command, ct).ConfigureAwait(false);
    }
}
