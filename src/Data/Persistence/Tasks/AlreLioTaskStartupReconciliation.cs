/*
 * At startup, marks every task still Pending or Running as Failed with the restart message. It
 * loads those rows through a new, tracked context and updates them in memory. For agent.install
 * tasks whose payload names an agentId, it asks the agent mutation service to mark setup failed.
 * It then saves once and logs the counts it returns in Summary.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Tasks;

internal static class AlreLioTaskStartupReconciliation
{
    public const string HostRestartErrorMessage = "The task did not finish before the alrelio restarted.";

    internal static async Task<Summary> FailInFlightTasksAsync(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAgentMutationService agentMutation,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This query uses change tracking, so the status edits below are written by the single
        // SaveChangesAsync.
        var inFlight = await db.Tasks
            .Where(t =>
                t.Status == AlreLioTaskStatus.Running
                || t.Status == AlreLioTaskStatus.Pending)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // With nothing to reconcile, the method returns without saving or logging.
        if (inFlight.Count == 0)
        {
            return new Summary(0, 0);
        }

        // Every row failed in this pass gets the same CompletedAt.
        var utcNow = DateTime.UtcNow;
        var runningFailed = 0;
        var pendingFailed = 0;

        foreach (var entity in inFlight)
        {
            if (entity.Status == AlreLioTaskStatus.Running)
            {
                runningFailed++;
            }
            else
            {
                pendingFailed++;
            }

            entity.Status = AlreLioTaskStatus.Failed;
            entity.ErrorMessage = HostRestartErrorMessage;
            entity.CompletedAt = utcNow;

            // The agent update is awaited before the save. If it throws, the exception leaves this
            // method and no task rows are saved.
            if (entity.TaskType == "agent.install")
            {
                await TryMarkAgentSetupFailedAsync(agentMutation, entity.PayloadJson, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Startup task reconcile: marked {Running} running and {Pending} pending task(s) as failed after host restart.",
            runningFailed,
            pendingFailed);

        return new Summary(runningFailed, pendingFailed);
    }

    private static async Task TryMarkAgentSetupFailedAsync(
        IAgentMutationService agentMutation,
        string payloadJson,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            // This needs an agentId property holding a string in GUID form. If the property is
            // missing or the string is not a GUID, the agent is left untouched.
            if (!doc.RootElement.TryGetProperty("agentId", out var agentIdElement) ||
                !agentIdElement.TryGetGuid(out var agentId))
            {
                return;
            }

            await agentMutation.MarkSetupFailedAsync(agentId, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Malformed payload — task row is still failed above.
        }
    }

    /// <summary>
    /// Counts of rows failed, split by their status before the restart. Both are zero when no task
    /// was in flight.
    /// </summary>
    internal sealed record Summary(int RunningFailed, int PendingFailed);
}
