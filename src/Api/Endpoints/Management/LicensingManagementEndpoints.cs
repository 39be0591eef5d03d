/*
 * Maps the management HTTP routes for hub licensing: reading status, completing a binding from a
 * pasted bind envelope, revalidating manually, and removing a binding with or without a call to
 * the licensing server. Each handler checks a management permission first and returns that denial
 * unchanged, then returns 503 if a service it needs was not resolved. Handlers that change
 * bindings then ask the revalidation runner for a full pass tagged "post_binding_change", so
 * validation state follows the new set of bindings. LicensingClientException failures become JSON
 * ApiErrorResponse bodies. A 400–599 status from the exception is passed through, any other
 * becomes 422, and signed-response verification failures, detected by message text, become 422.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Configuration;
using AlreLio.Configuration.Json;
using AlreLio.Persistence;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Mvc;
using Models;
using System.Security.Claims;

namespace AlreLio.Api.Endpoints.Management;

public static class LicensingManagementEndpoints
{
    /// <summary>
    /// Extension run on the built WebApplication that registers five routes, all relative to the
    /// "/management/licensing" group prefix, each tagged for the same API documentation section.
    /// </summary>
    public static void MapLicensingManagementEndpoints(this WebApplication app)
    {
        var group = app.MapAlreLioApiGroup("/management/licensing");
        group.MapGet(
                "/status",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAlreLioLicensingOptions licensingOptions,
                    [FromServices] LicensingHubService? hub,
                    [FromServices] IInstallIdentityStore? installStore,
                    [FromServices] IDNSLicenseQuotaService? DNSQuota,
                    [FromServices] IAgentLicenseQuotaService? agentQuota,
                    [FromServices] IHubLicenseValidationCoordinator? coordinator,
                    CancellationToken ct) =>
                {
                    // Require returns a non-null result when the caller lacks "licensing.read".
                    // Returning it before anything else means a denied caller never triggers a
                    // store read, a fingerprint build or a revalidation.
                    var denied = ManagementAuth.Require(ctx, authz, "licensing.read");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    // These four services are required, so if any is missing the route answers 503
                    // rather than a partial status. The DNS and agent quota services are optional,
                    // and their absence only leaves the matching quota fields null.
                    if (licensingOptions is null || hub is null || installStore is null || coordinator is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    var licensing = licensingOptions.Current;
                    var bindings = await hub.ListActiveBindingsAsync(ct).ConfigureAwait(false);
                    // If the coordinator holds fewer binding statuses than there are active
                    // bindings, some bindings have not been validated yet. A revalidation is then
                    // tried before the response is built. Example: 3 active bindings and 2
                    // snapshot entries trigger it; 3 and 3 do not.
                    if (licensing.IsConfigured && coordinator.GetBindingStatusSnapshot().Count < bindings.Count)
                    {
                        try
                        {
                            // The warm-up is capped at 3 seconds and linked to the request token.
                            // A cancellation from either source is swallowed below, so the status
                            // is still built from whatever snapshot the coordinator holds.
                            using var warmupCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, warmupCts.Token);
                            await coordinator.RevalidateAllAsync(linked.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }

                    // Install identity and hub fingerprint fields are filled only when licensing
                    // is configured; otherwise they stay null in the response.
                    Guid? install = null;
                    string? hostnameHash = null;
                    string? platform = null;
                    string? osVersion = null;
                    if (licensing.IsConfigured)
                    {
                        var installId = await installStore.GetOrCreateInstallIdAsync(ct).ConfigureAwait(false);
                        install = installId;
                        var fp = AlreLioHubFingerprint.Build(installId);
                        hostnameHash = fp.HostnameHash;
                        platform = fp.Platform;
                        osVersion = fp.OsVersion;
                    }

                    // The concrete DNS quota service gets the bindings already loaded above, so
                    // they are not read a second time. Any other implementation computes its own
                    // snapshot, and no service gives a null quota.
                    var DNSQuotaSnap = DNSQuota is Data.Persistence.Host.DNSLicenseQuotaService DNSSvc
                        ? await DNSSvc.GetSnapshotFromBindingsAsync(bindings, ct).ConfigureAwait(false)
                        : DNSQuota is not null
                            ? await DNSQuota.GetSnapshotAsync(ct).ConfigureAwait(false)
                            : null;
                    var agentQuotaSnap = agentQuota is not null
                        ? await agentQuota.GetSnapshotAsync(ct).ConfigureAwait(false)
                        : null;

                    // Bindings are listed with "Invalid" ones first, whatever their expiry. Then
                    // come those with the earliest ValidUntilUtc, and a missing expiry counts as
                    // DateTime.MaxValue, so those bindings sort last. Ties are broken by
                    // DisplayName using ordinal comparison.
                    var response = new LicensingStatusResponse
                    {
                        LicensingConfigured = licensing.IsConfigured,
                        AuthBaseUrl = licensing.AuthBaseUrl,
                        InstallId = install,
                        HubHostnameHash = hostnameHash,
                        HubPlatform = platform,
                        HubOsVersion = osVersion,
                        EnabledFeatures = LicensingStatusMapper.MapEnabledFeatures(coordinator, licensing.IsConfigured),
                        ProductAlerts = LicensingStatusMapper.MapProductAlerts(coordinator, licensing.IsConfigured),
                        ServerValidation = LicensingServerValidationMapper.Map(coordinator, licensing.IsConfigured),
                        AggregateLimits = LicensingBindingPresentation.BuildAggregateLimits(bindings, coordinator),
                        DNSQuota = DNSQuotaSnap is null ? null : MapDNSQuota(DNSQuotaSnap),
                        AgentQuota = agentQuotaSnap is null ? null : MapAgentQuota(agentQuotaSnap),
                        Bindings = bindings
                            .Select(b => LicensingBindingPresentation.MapBinding(b, coordinator))
                            .OrderBy(b => string.Equals(b.ValidityStatus, "Invalid", StringComparison.Ordinal) ? 0 : 1)
                            .ThenBy(b => b.ValidUntilUtc ?? DateTime.MaxValue)
                            .ThenBy(b => b.DisplayName, StringComparer.Ordinal)
                            .ToList(),
                    };
                    return Results.Ok(response);
                })
            .WithTags("Management — Licensing")
            .WithSummary("Licensing status and enabled product features");

        // Completes a binding in two steps, turning the body into a BindLicenseResponse and then
        // persisting it through the hub. Each step has its own handler for signed-response
        // verification failures, with a message naming that step, and the outer catches cover
        // every other failure.
        group.MapPost(
                "/bindings/complete",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] LicensingHubService? hub,
                    [FromServices] ILogger<Program> logger,
                    CompleteHubBindingRequest body,
                    CancellationToken ct) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "licensing.write");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    if (hub is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    try
                    {
                        BindLicenseResponse response;
                        try
                        {
                            // A LicensingClientException without "Signed response" in its message
                            // is not caught here and goes to the outer LicensingClientException
                            // handler.
                            response = LicensingBindingRequestMapper.ToBindResponse(body);
                        }
                        catch (LicensingClientException ex) when (IsSignedResponseVerificationFailure(ex))
                        {
                            // No subscription is known yet, so default, a null Guid?, is passed
                            // and the shorter log form is used.
                            LogBindingCompleteFailure(logger, default, null, ex, "bind envelope verification");
                            return SignedResponseVerificationError(
                                "The licensing server response could not be verified. Paste the raw bind envelope from the activation tab, then retry. " +
                                "If the problem continues, confirm this AlreLio and the licensing server use matching activation keys.",
                                ex);
                        }

                        HubBindingState state;
                        try
                        {
                            // The returned state supplies the subscription and product for later
                            // logging and the response body.
                            state = await hub.CompleteBindingAsync(response, ct).ConfigureAwait(false);
                        }
                        catch (LicensingClientException ex) when (IsSignedResponseVerificationFailure(ex))
                        {
                            LogBindingCompleteFailure(logger, response.IdSubscription, response.LicenseAssertion?.ProductSlug, ex, "confirm response verification");
                            return SignedResponseVerificationError(
                                "The licensing server confirm response could not be verified. Retry with the raw bind envelope from the activation tab. " +
                                "If the problem continues, confirm this AlreLio and the licensing server use matching activation keys.",
                                ex);
                        }

                        // Both services are looked up from the request scope and may be absent.
                        // When the coordinator is missing, the 503 below is returned after the
                        // binding has already been saved and any revalidation has run, because
                        // only the response mapping needs it.
                        var coordinator = ctx.RequestServices.GetService<IHubLicenseValidationCoordinator>();
                        var revalidationRunner = ctx.RequestServices.GetService<IHubLicenseRevalidationTaskRunner>();
                        if (revalidationRunner is not null)
                        {
                            var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                            try
                            {
                                // A failed post-bind revalidation is only logged as a warning,
                                // since the binding is already stored and the client still gets
                                // 200. Cancellation is excluded from the catch and propagates.
                                await revalidationRunner.RunFullRevalidationAsync(requestedBy, "post_binding_change", ct).ConfigureAwait(false);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                logger.LogWarning(
                                    "Hub license binding saved for subscription {IdSubscription} ({ProductSlug}) but post-bind revalidation did not finish. Use Licensing -> Revalidate.",
                                    state.IdSubscription,
                                    state.ProductSlug);
                            }
                        }

                        if (coordinator is null)
                        {
                            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                        }

                        logger.LogInformation(
                            "Hub license binding completed for subscription {IdSubscription} ({ProductSlug}).",
                            state.IdSubscription,
                            state.ProductSlug);

                        return Results.Ok(LicensingBindingPresentation.MapBinding(state, coordinator));
                    }
                    catch (LicensingClientException ex)
                    {
                        // The body's subscription and slug are used here because the failure may
                        // have happened before any state existed.
                        LogBindingCompleteFailure(logger, body.IdSubscription, body.LicenseAssertion?.ProductSlug, ex, "licensing client");
                        return Results.Json(
                            new ApiErrorResponse(ManagementApiErrors.MapInvalidOperation(ex.Message)),
                            AlreLio.Configuration.Json.AppJsonContext.Default.ApiErrorResponse,
                            statusCode: MapLicensingClientStatusCode(ex));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Guid.Empty is logged as null, so an unset subscription id is not
                        // recorded as a real-looking value.
                        logger.LogError(ex, "Hub license binding complete failed unexpectedly for subscription {IdSubscription}.", body.IdSubscription == Guid.Empty ? null : body.IdSubscription);
                        return Results.Json(
                            new ApiErrorResponse("The license binding could not be saved. Try again or contact support."),
                            AlreLio.Configuration.Json.AppJsonContext.Default.ApiErrorResponse,
                            statusCode: StatusCodes.Status500InternalServerError);
                    }
                })
            .WithTags("Management — Licensing")
            .WithSummary("Persist hub binding after licensing server embed activation");

        // Runs a full revalidation on demand. The dependencies are declared non-nullable here but
        // are still checked and answered with 503 when null.
        group.MapPost(
                "/revalidate",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAlreLioLicensingOptions licensingOptions,
                    [FromServices] IHubLicenseValidationCoordinator coordinator,
                    [FromServices] IHubLicenseRevalidationTaskRunner revalidationRunner,
                    CancellationToken ct) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "licensing.write");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    if (licensingOptions is null || coordinator is null || revalidationRunner is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    var licensing = licensingOptions.Current;
                    // 422 tells the caller the request is understood but cannot be met, because
                    // there is no licensing configuration to validate against.
                    if (!licensing.IsConfigured)
                    {
                        return Results.Json(
                            new ApiErrorResponse("Licensing is not configured on this server."),
                            AlreLio.Configuration.Json.AppJsonContext.Default.ApiErrorResponse,
                            statusCode: StatusCodes.Status422UnprocessableEntity);
                    }

                    // The requesting identity and the "manual" reason are passed to the runner
                    // alongside the revalidation.
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    await revalidationRunner.RunFullRevalidationAsync(requestedBy, "manual", ct).ConfigureAwait(false);
                    // The summary is read from the coordinator after the runner finishes, so it
                    // reflects this pass. licensingConfigured is true because the unconfigured
                    // case returned above.
                    return Results.Ok(LicensingServerValidationMapper.Map(coordinator, licensingConfigured: true));
                })
            .WithTags("Management — Licensing")
            .WithSummary("Revalidate all hub bindings with the licensing server");

        // Releases the binding through the licensing server by way of the hub service, then
        // revalidates if a runner is registered.
        group.MapDelete(
                "/bindings/{idSubscription:guid}",
                async (
                    Guid idSubscription,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] LicensingHubService? hub,
                    [FromServices] IHubLicenseRevalidationTaskRunner? revalidationRunner,
                    CancellationToken ct) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "licensing.write");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    if (hub is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    try
                    {
                        // Revalidation only runs after the release succeeds. If the release
                        // throws, the catches below answer and no revalidation happens.
                        await hub.ReleaseBindingAsync(idSubscription, ct).ConfigureAwait(false);
                        if (revalidationRunner is not null)
                        {
                            var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                            await revalidationRunner.RunFullRevalidationAsync(requestedBy, "post_binding_change", ct).ConfigureAwait(false);
                        }

                        return Results.NoContent();
                    }
                    catch (LicensingClientException ex) when (ex.StatusCode == StatusCodes.Status404NotFound)
                    {
                        // A 404 from the licensing client becomes an empty 404, not an error body.
                        return Results.NotFound();
                    }
                    catch (LicensingClientException ex)
                    {
                        // Status selection example: an exception carrying 409 is passed through as
                        // 409, while 0 or 302 becomes 422.
                        return Results.Json(
                            new ApiErrorResponse(ManagementApiErrors.MapInvalidOperation(ex.Message)),
                            AlreLio.Configuration.Json.AppJsonContext.Default.ApiErrorResponse,
                            statusCode: ex.StatusCode is >= 400 and <= 599 ? ex.StatusCode : StatusCodes.Status422UnprocessableEntity);
                    }
                })
            .WithTags("Management — Licensing")
            .WithSummary("Release hub license on the licensing server and remove the local binding");

        // Same flow as the release route, but only the local binding is removed through the hub
        // service.
        group.MapDelete(
                "/bindings/{idSubscription:guid}/local",
                async (
                    Guid idSubscription,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] LicensingHubService? hub,
                    [FromServices] IHubLicenseRevalidationTaskRunner? revalidationRunner,
                    CancellationToken ct) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "licensing.write");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    if (hub is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    try
                    {
                        // The 404 and other LicensingClientException mappings below match the
                        // release route.
                        await hub.RemoveLocalBindingAsync(idSubscription, ct).ConfigureAwait(false);
                        if (revalidationRunner is not null)
                        {
                            var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                            await revalidationRunner.RunFullRevalidationAsync(requestedBy, "post_binding_change", ct).ConfigureAwait(false);
                        }

                        return Results.NoContent();
                    }
                    catch (LicensingClientException ex) when (ex.StatusCode == StatusCodes.Status404NotFound)
                    {
                        return Results.NotFound();
                    }
                    catch (LicensingClientException ex)
                    {
                        return Results.Json(
                            new ApiErrorResponse(ManagementApiErrors.MapInvalidOperation(ex.Message)),
                            AlreLio.Configuration.Json.AppJsonContext.Default.ApiErrorResponse,
                            statusCode: ex.StatusCode is >= 400 and <= 599 ? ex.StatusCode : StatusCodes.Status422UnprocessableEntity);
                    }
                })
            .WithTags("Management — Licensing")
            .WithSummary("Remove the local hub binding only (does not call the licensing server)");
    }

    /// <summary>
    /// Classification relies only on the exception message containing "Signed response", compared
    /// without regard to case. The status code plays no part.
    /// </summary>
    private static bool IsSignedResponseVerificationFailure(LicensingClientException ex)
        => ex.Message.Contains("Signed response", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Examples: a signed-response failure carrying 502 returns 422; any other failure with 503
    /// returns 503; one with 200 returns 422.
    /// </summary>
    private static int MapLicensingClientStatusCode(LicensingClientException ex)
    {
        if (IsSignedResponseVerificationFailure(ex))
        {
            return StatusCodes.Status422UnprocessableEntity;
        }

        return ex.StatusCode is >= 400 and <= 599 ? ex.StatusCode : StatusCodes.Status422UnprocessableEntity;
    }

    /// <summary>
    /// Wraps a step-specific message in the standard error body, with the status chosen by
    /// MapLicensingClientStatusCode.
    /// </summary>
    private static IResult SignedResponseVerificationError(string message, LicensingClientException ex)
        => Results.Json(
            new ApiErrorResponse(message),
            AlreLio.Configuration.Json.AppJsonContext.Default.ApiErrorResponse,
            statusCode: MapLicensingClientStatusCode(ex));

    /// <summary>
    /// The detailed message with subscription and product is written only when both an id and a
    /// non-blank slug are present. Otherwise the shorter form with just stage and reason is used.
    /// </summary>
    private static void LogBindingCompleteFailure(
        ILogger logger,
        Guid? idSubscription,
        string? productSlug,
        LicensingClientException ex,
        string stage)
    {
        if (idSubscription is { } id && !string.IsNullOrWhiteSpace(productSlug))
        {
            logger.LogWarning(
                "Hub license binding complete failed during {Stage} for subscription {IdSubscription} ({ProductSlug}): {Reason}",
                stage,
                id,
                productSlug,
                DescribeLicensingClientFailure(ex));
            return;
        }

        logger.LogWarning(
            "Hub license binding complete failed during {Stage}: {Reason}",
            stage,
            DescribeLicensingClientFailure(ex));
    }

    /// <summary>
    /// For 5xx statuses a generic server-error phrase is logged in place of the exception message;
    /// other statuses log the message after ManagementApiErrors.MapInvalidOperation.
    /// </summary>
    private static string DescribeLicensingClientFailure(LicensingClientException ex)
    {
        if (IsSignedResponseVerificationFailure(ex))
        {
            return "licensing server signed response could not be verified";
        }

        return ex.StatusCode is >= 500 and <= 599
            ? "licensing server returned a server error"
            : ManagementApiErrors.MapInvalidOperation(ex.Message);
    }

    /// <summary>
    /// Remaining counts are sent only when the quota is enforced and are null otherwise. Maximums,
    /// usages and the can-add flags are copied through in every case.
    /// </summary>
    internal static DNSLicenseQuotaResponse MapDNSQuota(AlreLio.Api.Licensing.DNSLicenseQuotaSnapshot snap)
        => new()
        {
            Enforced = snap.Enforced,
            MaxDNSZones = snap.MaxDNSZones,
            MaxDNSProviders = snap.MaxDNSProviders,
            UsedDNSZones = snap.UsedDNSZones,
            UsedDNSProviders = snap.UsedDNSProviders,
            RemainingDNSZones = snap.Enforced ? snap.RemainingDNSZones : null,
            RemainingDNSProviders = snap.Enforced ? snap.RemainingDNSProviders : null,
            CanAddDNSZone = snap.CanAddDNSZone,
            CanAddDNSProvider = snap.CanAddDNSProvider,
        };

    /// <summary>
    /// As with DNS quota, RemainingClientSeats is null unless enforcement is on, while the other
    /// fields are copied directly from the snapshot.
    /// </summary>
    internal static AgentLicenseQuotaResponse MapAgentQuota(AlreLio.Api.Licensing.AgentLicenseQuotaSnapshot snap)
        => new()
        {
            Enforced = snap.Enforced,
            CertificatesProductEnabled = snap.CertificatesProductEnabled,
            MaxClientSeats = snap.MaxClientSeats,
            UsedClientSeats = snap.UsedClientSeats,
            RemainingClientSeats = snap.Enforced ? snap.RemainingClientSeats : null,
            CanAddAgent = snap.CanAddAgent,
        };
}
