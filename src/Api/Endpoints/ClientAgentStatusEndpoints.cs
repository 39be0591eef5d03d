/*
 * Handles an authenticated agent's status report at POST /clients/me/status, in a group that
 * requires a certificate license. The report's operational issues are first validated, trimmed and
 * de-duplicated. Only after that does the endpoint refresh presence with the caller's IP, store
 * the reported TPM availability, reconcile the stored issues and reconcile alarms for the agent,
 * in that order.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Api;
using AlreLio.Shared.Http;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints;

/// <summary>Client agent status report (TPM availability and operational issues).</summary>
public sealed record ReportAgentStatusRequest(
    bool TpmPkcs11Available,
    bool TpmSealAvailable,
    ReportAgentOperationalIssueRequest[] OperationalIssues);

public sealed record ReportAgentOperationalIssueRequest(
    string IssueKind,
    string Summary);

internal static class AgentStatusReportValidator
{
    /// <summary>
    /// Applied after trimming, so surrounding whitespace does not count toward the limit.
    /// </summary>
    private const int SummaryMaxLength = 256;
    /// <summary>
    /// Ordinal comparison makes kinds case-sensitive, so a kind that differs only in case is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedIssueKinds = new(StringComparer.Ordinal)
    {
        "reachability_mesh",
        "certificate_sync",
    };

    /// <summary>
    /// Stops at the first invalid entry and returns false with a message. On success, error is null
    /// and normalizedIssues holds the trimmed issues, one per kind, in input order.
    /// </summary>
    public static bool TryValidate(
        ReportAgentStatusRequest body,
        out string? error,
        out IReadOnlyList<AgentOperationalIssueReport> normalizedIssues)
    {
        normalizedIssues = Array.Empty<AgentOperationalIssueReport>();
        if (body.OperationalIssues is null)
        {
            error = "operationalIssues is required (use an empty array to clear reported issues).";
            return false;
        }

        // An empty array is valid and yields an empty issue list, which the endpoint still passes
        // to the reconcile step.
        if (body.OperationalIssues.Length == 0)
        {
            error = null;
            return true;
        }

        var seenKinds = new HashSet<string>(StringComparer.Ordinal);
        var normalized = new List<AgentOperationalIssueReport>(body.OperationalIssues.Length);
        foreach (var item in body.OperationalIssues)
        {
            if (item is null)
            {
                error = "Each operational issue must include issueKind and summary.";
                return false;
            }

            var kind = (item.IssueKind ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(kind))
            {
                error = "Each operational issue must include issueKind.";
                return false;
            }

            if (!AllowedIssueKinds.Contains(kind))
            {
                error = "issueKind must be reachability_mesh or certificate_sync.";
                return false;
            }

            // Only the first entry of each kind is kept. Later duplicates are skipped before their
            // summary is checked, so a duplicate with an empty or too-long summary does not fail
            // the request. For example, two certificate_sync entries keep only the first summary.
            if (!seenKinds.Add(kind))
            {
                continue;
            }

            var summary = (item.Summary ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(summary))
            {
                error = "Each operational issue must include a non-empty summary.";
                return false;
            }

            if (summary.Length > SummaryMaxLength)
            {
                error = $"Issue summary must be at most {SummaryMaxLength} characters.";
                return false;
            }

            normalized.Add(new AgentOperationalIssueReport(kind, summary));
        }

        error = null;
        normalizedIssues = normalized;
        return true;
    }
}

internal static class ClientAgentStatusEndpoints
{
    public static void MapClientAgentStatusEndpoints(this WebApplication app)
    {
        var group = app.MapAlreLioApiGroup("/clients/me")
            .RequireCertificateLicense();

        group.MapPost("/status", async (
                HttpContext ctx,
                [FromBody] ReportAgentStatusRequest body,
                [FromServices] IAgentMutationService agents,
                [FromServices] IAgentOperationalIssueMutationService issues,
                [FromServices] AgentOperationalAlarmProducer alarmProducer,
                [FromServices] IAgentPresenceService presence,
                CancellationToken ct) =>
            {
                // A missing agent identity returns 401 before the body is validated or anything is
                // written.
                var identity = AgentAuthorization.GetIdentity(ctx);
                if (identity is null)
                {
                    return Results.Unauthorized();
                }

                // Validation runs before any write, so a rejected report leaves presence, TPM
                // state and issues unchanged.
                if (!AgentStatusReportValidator.TryValidate(body, out var issueValidationError, out var normalizedIssues))
                {
                    return Results.BadRequest(new { error = issueValidationError });
                }

                await presence.TouchAsync(identity.ClientId, HttpContextClientIp.GetClientIp(ctx), ct).ConfigureAwait(false);
                await agents.UpdateReportedTpmAvailabilityAsync(
                        identity.ClientId,
                        body.TpmPkcs11Available,
                        body.TpmSealAvailable,
                        ct)
                    .ConfigureAwait(false);

                // One UTC timestamp is taken for the whole report and passed to the issue
                // reconcile.
                var reportedAtUtc = DateTime.UtcNow;
                await issues.ReconcileReportedIssuesAsync(identity.ClientId, normalizedIssues, reportedAtUtc, ct)
                    .ConfigureAwait(false);
                // Runs only after the issue reconcile for this agent has completed.
                await alarmProducer.ReconcileForAgentAsync(identity.ClientId, ct).ConfigureAwait(false);
                return Results.NoContent();
            })
            .WithSummary("Report agent status (TPM availability and operational issues) for the authenticated agent")
            .WithTags("Agents");
    }
}
