/*
 * Serves the agent-facing Cloud Host routes under /clients/me: a status read, a claim that returns
 * provision steps, and an outcome report. Each handler resolves the calling agent through
 * AgentAuthorization and passes its client id to ICloudHostMutationService, which holds host and
 * task state. The report carries back the host id and task id that the claim returned, so the
 * claim comes first. The two POST bodies are read through ReadBodyAsync with the generated cloud
 * JSON context, and responses are written with that same context.
 */
using AlreLio.Api.Auth;
using AlreLio.Agent;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using AlreLio.Shared.Http;
using AlreLio.Shared.Api;

namespace AlreLio.Api.Endpoints;

internal static class ClientCloudEndpoints
{
    public static void MapClientCloudEndpoints(this WebApplication app)
    {
        // The routes below are appended to the "/clients/me" group path.
        var group = app.MapAlreLioApiGroup("/clients/me");

        group.MapGet("/cloud", async Task<IResult> (
            HttpContext ctx,
            [Microsoft.AspNetCore.Mvc.FromServices] ICloudHostMutationService hosts,
            CancellationToken ct) =>
        {
            var identity = AgentAuthorization.GetIdentity(ctx);
            // A request with no agent identity gets 401 before any host lookup.
            if (identity is null)
            {
                return Results.Unauthorized();
            }

            var host = await hosts.FindEnabledByAgentAsync(identity.ClientId, ct).ConfigureAwait(false);
            // Having no enabled host is a normal answer rather than an error: it returns 200 with
            // Enabled false and the other fields left unset.
            if (host is null)
            {
                return Results.Json(new AgentCloudStatusResponse { Enabled = false }, CloudJsonContext.Default.AgentCloudStatusResponse);
            }

            return Results.Json(new AgentCloudStatusResponse
            {
                Enabled = true,
                IdHost = host.Id,
                ProvisionStatus = host.ProvisionStatus,
                IdProvisioningTask = host.IdProvisioningAlreLioTask,
                ProvisionPlaybookId = host.ProvisionPlaybookId
            }, CloudJsonContext.Default.AgentCloudStatusResponse);
        })
        .WithSummary("Report whether this agent is enabled as a Cloud Host")
        .WithTags("Agents");

        group.MapPost("/cloud/provision-claim", async Task<IResult> (
            HttpContext ctx,
            [Microsoft.AspNetCore.Mvc.FromServices] ICloudHostMutationService hosts,
            CancellationToken ct) =>
        {
            // The body is read before the identity check, so a malformed body gets 400 even from
            // an unauthenticated caller. A literal JSON null body also yields null here.
            if (await ReadBodyAsync(ctx, CloudJsonContext.Default.ClaimCloudHostProvisionRequest, ct).ConfigureAwait(false) is not { } body)
                return Results.BadRequest(new { error = "Request body is invalid." });

            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
            {
                return Results.Unauthorized();
            }

            // Maps the reported OS id and version codename to a playbook. A null result means no
            // playbook matches that pair.
            string? playbookId = CloudHostProvisionPlaybookCatalog.TryResolvePlaybookId(body.OsId, body.OsVersionCodename);
            string? osError = null;
            if (playbookId is null)
            {
                // Lists every catalogue playbook id. For example, OS "foo" with codename "bar"
                // gives "Unsupported operating system 'foo-bar'. Supported: " followed by the ids
                // joined with ", ".
                var supported = string.Join(", ", CloudHostProvisionPlaybookCatalog.List().Select(p => p.Id));
                osError = $"Unsupported operating system '{body.OsId}-{body.OsVersionCodename}'. Supported: {supported}.";
            }

            try
            {
                // The claim is made even when no playbook resolved: the null playbook id and the
                // OS error text both go to the service, and its handling of them decides whether
                // the step loading below is reached.
                var (host, idTask) = await hosts.ClaimProvisionAsync(
                    identity.ClientId,
                    playbookId,
                    osError,
                    ct).ConfigureAwait(false);

                // Steps are loaded for the resolved playbook id, and each one is sent as its label
                // plus its root command under Script.
                var steps = CloudHostProvisionPlaybookLoader.LoadSteps(playbookId!);
                var response = new ClaimCloudHostProvisionResponse
                {
                    IdHost = host.Id,
                    IdTask = idTask,
                    PlaybookId = playbookId!,
                    Steps = steps
                        .Select(s => new CloudHostProvisionStepResponse { Label = s.Label, Script = s.RootCommand })
                        .ToList()
                };

                return Results.Json(response, CloudJsonContext.Default.ClaimCloudHostProvisionResponse);
            }
            catch (InvalidOperationException ex)
            {
                // The status code is chosen from the raw exception message while the client sees
                // the mapped text, so rewording a service message can change the status.
                var message = ManagementApiErrors.MapInvalidOperation(ex.Message);
                // A message containing "was not found" gives 404. An unsupported-OS message and
                // every other message give 400.
                if (ex.Message.Contains("was not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound(new { error = message });
                }

                if (ex.Message.Contains("Unsupported operating system", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.BadRequest(new { error = message });
                }

                return Results.BadRequest(new { error = message });
            }
        })
        .WithSummary("Claim Cloud Host provision steps for this agent")
        .WithTags("Agents");

        group.MapPost("/cloud/provision-report", async Task<IResult> (
            HttpContext ctx,
            [Microsoft.AspNetCore.Mvc.FromServices] ICloudHostMutationService hosts,
            CancellationToken ct) =>
        {
            if (await ReadBodyAsync(ctx, CloudJsonContext.Default.ReportCloudHostProvisionRequest, ct).ConfigureAwait(false) is not { } body)
                return Results.BadRequest(new { error = "Request body is invalid." });

            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
            {
                return Results.Unauthorized();
            }

            // Outcome is trimmed and lower-cased before the check, so " Completed " becomes
            // "completed" and sets success to true. A missing outcome becomes an empty string and
            // is rejected.
            var outcome = (body.Outcome ?? string.Empty).Trim().ToLowerInvariant();
            if (outcome is not ("completed" or "failed"))
            {
                return Results.BadRequest(new { error = "outcome must be completed or failed." });
            }

            try
            {
                // The host id and task id from the body are passed together with the caller's
                // client id.
                await hosts.ReportProvisionAsync(
                    identity.ClientId,
                    body.IdHost,
                    body.IdTask,
                    success: outcome == "completed",
                    error: body.Error,
                    ct).ConfigureAwait(false);

                // Success returns 204 with no body.
                return Results.NoContent();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
            }
            catch (InvalidOperationException ex)
            {
                var message = ManagementApiErrors.MapInvalidOperation(ex.Message);
                if (ex.Message.Contains("was not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound(new { error = message });
                }

                return Results.BadRequest(new { error = message });
            }
        })
        .WithSummary("Report Cloud Host provision outcome")
        .WithTags("Agents");
    }

    /// <summary>
    /// The cloud contracts are snake_case on the wire, as their JSON context names them, so bodies
    /// are read with that context; malformed JSON gives null.
    /// </summary>
    internal static async Task<T?> ReadBodyAsync<T>(HttpContext ctx, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        // Only JsonException is turned into a null result; any other exception from reading the
        // request propagates.
        try
        {
            return await ctx.Request.ReadFromJsonAsync(typeInfo, ct).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException)
        {
            // Callers treat this result as an invalid body and answer 400.
            return default;
        }
    }
}
