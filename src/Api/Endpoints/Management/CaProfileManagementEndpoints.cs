/*
 * Registers the management HTTP API for CA profiles and their backends, placing the same set of
 * routes under two prefixes and wrapping both in a certificate-license check. Every handler first
 * asks ManagementAuth.Require for a read or write permission and returns its result unchanged when
 * it is not null. Otherwise it delegates to ICaProfileMutationService and projects the returned
 * entities through the private mapping helpers. Service exceptions become HTTP results:
 * ArgumentException gives 400 with a mapped message, and InvalidOperationException gives 404 on
 * lookup, update and delete routes but 400 on the two create routes.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Mvc;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

internal static class CaProfileManagementEndpoints
{
    /// <summary>
    /// Attached through WithTags only to the system CA list and the profile list routes; the
    /// remaining routes get no tag from this class.
    /// </summary>
    private const string Tag = "Management — CA profiles";

    /// <summary>
    /// Builds two route groups, gates each with the license check, then registers the identical
    /// route set on both, so every endpoint answers under the singular and the plural prefix alike.
    /// </summary>
    public static void MapCaProfileManagementEndpoints(this WebApplication app)
    {
        // Routes are mapped onto the group object that RequireCertificateLicense returns, so the
        // license gating and the routes share one group.
        var profiles = ManagementLicenseChecks.RequireCertificateLicense(
            app.MapAlreLioApiGroup("/management/ca-profile"));

        // Plural alias of the group above, for example /management/ca-profiles/{id} reaches the
        // same handler as /management/ca-profile/{id}.
        var profilesAlias = ManagementLicenseChecks.RequireCertificateLicense(
            app.MapAlreLioApiGroup("/management/ca-profiles"));

        // Both groups go through one method, so a change to MapCaProfileRoutes changes both
        // prefixes together.
        MapCaProfileRoutes(profiles);
        MapCaProfileRoutes(profilesAlias);
    }

    /// <summary>
    /// Exposes only Id and Name of the profile entity; no other entity fields reach the client.
    /// </summary>
    private static CaProfileResponse ToProfileResponse(CaProfileEntity p) =>
        new(p.Id, p.Name);

    /// <summary>
    /// Combines stored backend data with catalog data: display name and capabilities are looked up
    /// by SystemCaKind at response time rather than read from the entity.
    /// </summary>
    private static CaProfileBackendResponse ToBackendResponse(CaProfileBackendEntity backend)
    {
        var definition = SystemCaCatalog.GetRequired(backend.SystemCaKind);
        return new CaProfileBackendResponse(
            backend.Id,
            backend.IdCaProfile,
            backend.SystemCaKind,
            definition.DisplayName,
            backend.Priority,
            ToCapabilitiesDto(definition.Capabilities),
            backend.IdCredentialSecret);
    }

    /// <summary>
    /// Shapes a catalog entry for the system-cas listing, reusing the same capability projection as
    /// backend responses.
    /// </summary>
    private static SystemCaResponse ToSystemCaResponse(SystemCaDefinition d) =>
        new(d.Kind, d.DisplayName, ToCapabilitiesDto(d.Capabilities));

    /// <summary>
    /// Positional constructor, so the six flags must stay in this order to line up with the DTO's
    /// parameters.
    /// </summary>
    private static CaProviderCapabilitiesDto ToCapabilitiesDto(CaProviderCapabilities c) =>
        new(
            c.SupportsAcme,
            c.SupportsWildcard,
            c.SupportsEcc,
            c.SupportsAutoRenew,
            c.SupportsEv,
            c.SupportsCustomApproverFlow);

    /// <summary>Maps the routes for the <c>/management/ca-profile</c> and <c>/management/ca-profiles</c> groups.</summary>
    internal static void MapCaProfileRoutes(IEndpointRouteBuilder profiles)
    {
        // Reads only the in-memory catalog, so it takes no service or cancellation token; the
        // literal segment does not clash with the id routes because those require a guid.
        profiles.MapGet("/system-cas", (HttpContext ctx, IManagementAuthorizer authz) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.read");
            if (denied != null)
            {
                return denied;
            }

            // Select is deferred, so the catalog entries are projected while the response is being
            // serialized.
            return Results.Ok(SystemCaCatalog.List().Select(ToSystemCaResponse));
        })
        .WithSummary("List system-managed CAs available for profile backends")
        .WithTags(Tag);

        profiles.MapGet(
                "/",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] ICaProfileMutationService caProfiles,
                    CancellationToken ct) =>
                {
                    // Reading profiles needs only the read scope; every mutating route below asks
                    // for ca_profiles.write instead.
                    var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.read");
                    if (denied != null)
                    {
                        return denied;
                    }

                    // The list is materialized by the service before the projection runs.
                    var list = await caProfiles.ListProfilesAsync(ct).ConfigureAwait(false);
                    return Results.Ok(list.Select(ToProfileResponse));
                })
            .WithSummary("List CA profiles")
            .WithTags(Tag);

        profiles.MapPost(
                "/",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] ICaProfileMutationService caProfiles,
                    [FromBody] CreateCaProfileRequest body,
                    CancellationToken ct) =>
                {
                    // Permission is checked before the body's Name is used, so an unauthorized
                    // caller gets the denial result whatever the body contains.
                    var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    try
                    {
                        // Validation of Name happens in the service; this handler passes it
                        // through unchecked.
                        var profile = await caProfiles.AddProfileAsync(body.Name, ct).ConfigureAwait(false);
                        // The Location header always uses the singular prefix, even when the
                        // request arrived through the plural alias.
                        return Results.Created(
                            AlreLioApiRoutes.Route("/management/ca-profile/" + profile.Id),
                            ToProfileResponse(profile));
                    }
                    catch (ArgumentException ex)
                    {
                        // ArgumentNullException derives from ArgumentException, so it also lands
                        // in this branch and yields 400.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                    catch (InvalidOperationException ex)
                    {
                        // On creation an InvalidOperationException is treated as a client error
                        // (400), unlike the lookup routes where it means 404.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithSummary("Create a CA profile");

        profiles.MapGet(
            "/{id:guid}",
            async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICaProfileMutationService caProfiles,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.read");
                if (denied != null)
                {
                    return denied;
                }

                try
                {
                    // Only InvalidOperationException is translated; any other exception from the
                    // service propagates out of the handler.
                    var profile = await caProfiles.GetProfileAsync(id, ct).ConfigureAwait(false);
                    return Results.Ok(ToProfileResponse(profile));
                }
                catch (InvalidOperationException)
                {
                    // Returns an empty 404 with no error body.
                    return Results.NotFound();
                }
            })
            .WithSummary("Get a CA profile by id");

        profiles.MapPut(
                "/{id:guid}",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] ICaProfileMutationService caProfiles,
                    [FromBody] UpdateCaProfileRequest body,
                    CancellationToken ct) =>
                {
                    // Same write permission as create and delete.
                    var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    try
                    {
                        // The two catch clauses are for unrelated exception types, so their order
                        // does not change which one handles a given exception.
                        var profile = await caProfiles
                            .UpdateProfileAsync(id, body.Name, ct)
                            .ConfigureAwait(false);
                        return Results.Ok(ToProfileResponse(profile));
                    }
                    catch (InvalidOperationException)
                    {
                        // InvalidOperationException here becomes 404, while argument errors in the
                        // body become 400 with a mapped message.
                        return Results.NotFound();
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithSummary("Update a CA profile");

        profiles.MapDelete(
            "/{id:guid}",
            async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICaProfileMutationService caProfiles,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.write");
                if (denied != null)
                {
                    return denied;
                }

                try
                {
                    // Success returns 204 with no body; a missing profile surfaces as
                    // InvalidOperationException and becomes 404.
                    await caProfiles.DeleteProfileAsync(id, ct).ConfigureAwait(false);
                    return Results.NoContent();
                }
                catch (InvalidOperationException)
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("Soft-delete a CA profile");

        profiles.MapGet(
            "/{id:guid}/backends",
            async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICaProfileMutationService caProfiles,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.read");
                if (denied != null)
                {
                    return denied;
                }

                try
                {
                    // The profile id scopes the query; an InvalidOperationException from the
                    // service is reported as 404 for the whole profile.
                    var list = await caProfiles.ListBackendsAsync(id, ct).ConfigureAwait(false);
                    // Each backend is enriched through the catalog lookup in ToBackendResponse.
                    return Results.Ok(list.Select(ToBackendResponse));
                }
                catch (InvalidOperationException)
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("List backends for a CA profile");

        profiles.MapPost(
            "/{id:guid}/backends",
            async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICaProfileMutationService caProfiles,
                [FromBody] CreateCaProfileBackendRequest body,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.write");
                if (denied != null)
                {
                    return denied;
                }

                try
                {
                    // Kind, priority and credential secret id are forwarded unchanged from the
                    // body.
                    var backend = await caProfiles
                        .AddBackendAsync(id, body.SystemCaKind, body.Priority, body.IdCredentialSecret, ct)
                        .ConfigureAwait(false);
                    // Location combines the route's profile id with the new backend's id; Guid
                    // concatenation uses the default hyphenated format.
                    return Results.Created(
                        AlreLioApiRoutes.Route("/management/ca-profile/" + id + "/backends/" + backend.Id),
                        ToBackendResponse(backend));
                }
                catch (InvalidOperationException ex)
                {
                    // As with profile creation, InvalidOperationException gives 400 here, not 404.
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            })
            .WithSummary("Add a backend to a CA profile");

        profiles.MapGet(
            "/{id:guid}/backends/{backendId:guid}",
            async (
                Guid id,
                Guid backendId,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICaProfileMutationService caProfiles,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.read");
                if (denied != null)
                {
                    return denied;
                }

                try
                {
                    // Both ids are passed so the backend is fetched within the given profile
                    // rather than by backendId alone.
                    var backend = await caProfiles.GetBackendAsync(id, backendId, ct).ConfigureAwait(false);
                    return Results.Ok(ToBackendResponse(backend));
                }
                catch (InvalidOperationException)
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("Get a CA profile backend");

        profiles.MapPut(
                "/{id:guid}/backends/{backendId:guid}",
                async (
                    Guid id,
                    Guid backendId,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] ICaProfileMutationService caProfiles,
                    [FromBody] UpdateCaProfileBackendRequest body,
                    CancellationToken ct) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    try
                    {
                        // IdCredentialSecret and ClearCredentialSecret are both forwarded as
                        // received; this handler does not check them against each other.
                        var backend = await caProfiles
                            .UpdateBackendAsync(
                                id,
                                backendId,
                                body.SystemCaKind,
                                body.Priority,
                                body.IdCredentialSecret,
                                body.ClearCredentialSecret,
                                ct)
                            .ConfigureAwait(false);
                        return Results.Ok(ToBackendResponse(backend));
                    }
                    catch (InvalidOperationException)
                    {
                        // Handled before the ArgumentException branch; the types are unrelated, so
                        // the order does not matter.
                        return Results.NotFound();
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithSummary("Update a CA profile backend");

        profiles.MapDelete(
            "/{id:guid}/backends/{backendId:guid}",
            async (
                Guid id,
                Guid backendId,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICaProfileMutationService caProfiles,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "ca_profiles.write");
                if (denied != null)
                {
                    return denied;
                }

                try
                {
                    // Like profile deletion, success returns 204 and InvalidOperationException
                    // returns 404, with no error body in either case.
                    await caProfiles.DeleteBackendAsync(id, backendId, ct).ConfigureAwait(false);
                    return Results.NoContent();
                }
                catch (InvalidOperationException)
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("Remove a CA profile backend");
    }
}
