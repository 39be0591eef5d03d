/*
 * EnsureConnectivityAsync retries opening a plain Npgsql connection every 2 seconds until one
 * opens or a deadline passes. EnsureSchemaAppliedAsync lists the pending EF Core migrations of
 * AlreLioDbContext and applies them only when there are any. Each method opens and disposes its
 * own connection or context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace AlreLio.Data.Hosting;

/// <summary>Waits for PostgreSQL at startup and applies the EF migrations.</summary>
internal static class PostgresStartupSupport
{
    /// <summary>
    /// Opens a connection until it succeeds. With <paramref name="maxWaitSeconds" /> of zero or
    /// less a single attempt is made and its failure is thrown.
    /// </summary>
    public static async Task EnsureConnectivityAsync(
        string connectionString,
        IDbContextFactory<AlreLioDbContext> dbFactory,
        int maxWaitSeconds,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // The deadline is fixed once, before the first attempt. Math.Max turns a negative wait
        // into zero, so the deadline is now and the first failure escapes the catch filter. With
        // 10 s, failures are retried until 10 s have passed.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, maxWaitSeconds));
        // The loop has no exit condition; it ends only by the return or by an exception.
        for (var attempt = 1; ; attempt++)
        {
            // Only Npgsql, socket and timeout errors are retried. NpgsqlException also covers
            // errors the server reports, so those retry too. Cancellation and any other error
            // propagate at once.
            try
            {
                // await using disposes the connection at the end of each attempt, whether it
                // succeeded or failed.
                await using var connection = new NpgsqlConnection(connectionString);
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                // The open connection only proves the server is reachable and is closed on return.
                return;
            }
            catch (Exception ex) when ((ex is NpgsqlException or System.Net.Sockets.SocketException or TimeoutException) &&
                                       DateTime.UtcNow < deadline)
            {
                // Only the message is logged, not the stack, so a long outage stays to one line
                // per attempt.
                logger.LogWarning("PostgreSQL is not reachable yet (attempt {Attempt}): {Message}", attempt, ex.Message);
                // A failure just before the deadline still waits 2 s and makes one more attempt,
                // so the total time can exceed maxWaitSeconds. Cancellation during this wait
                // throws.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Applies every pending migration of <see cref="AlreLioDbContext" />.</summary>
    public static async Task EnsureSchemaAppliedAsync(
        string connectionString,
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // The context comes from the factory and is disposed when the method returns or throws.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The list is built once so it can serve both the count and the joined names.
        var pending = (await db.Database.GetPendingMigrationsAsync(cancellationToken).ConfigureAwait(false)).ToList();
        // When nothing is pending, MigrateAsync is not called at all.
        if (pending.Count == 0)
        {
            logger.LogInformation("Database schema is up to date.");
            return;
        }

        logger.LogInformation("Applying {Count} database migration(s): {Migrations}", pending.Count, string.Join(", ", pending));
        // Applies all pending migrations in one call; a failure propagates to the caller.
        await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
    }
}
