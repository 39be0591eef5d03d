/*
 * Maps five management routes under /api/v1/management/cloud/hosts that create, list, read, retry
 * provisioning for and soft-delete cloud hosts, all behind management UI cookie authentication.
 * Create and list first check licensing authorisation and answer 409 Conflict without it, while
 * get, retry and delete do not check it. Host data moves through IDataStore. Create and retry
 * start provisioning through CloudHostProvisioningService as discarded tasks, so the HTTP response
 * returns without waiting for the outcome.
 */
using System.Security.Claims;
using BunnyDNSAndCertificateController.Authentication;
using BunnyDNSAndCertificateController.Data;
using BunnyDNSAndCertificateController.Store;
using AlreLio.Atlas.CloudProvisioning;
using AlreLio.Configuration.Json;
using AlreLio.Licensing;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.AspNetCore.Routing;

namespace BunnyDNSAndCertificateController.Api.Endpoints.Management;

/// <summary>Management UI JSON API for cloud hosts, anchored on licensing server status.</summary>
public static class CloudManagementEndpoints {
   public static IEndpointRouteBuilder MapManagementCloudEndpoints(this IEndpointRouteBuilder endpoints) {
      // Every route below inherits the group prefix, tag and cookie requirement, and the
      // {hostId:guid} constraint means a non-GUID segment matches no route instead of reaching a
      // handler.
      var group = endpoints.MapGroup("/api/v1/management").WithTags("Management").RequireManagementUiCookieAuth();

      group.MapPost("/cloud/hosts", CreateCloudHostAsync);
      group.MapGet("/cloud/hosts", ListCloudHostsAsync);
      group.MapGet("/cloud/hosts/{hostId:guid}", GetCloudHostAsync);
      group.MapPost("/cloud/hosts/{hostId:guid}/retry-provision", RetryCloudHostProvisionAsync);
      group.MapDelete("/cloud/hosts/{hostId:guid}", DeleteCloudHostAsync);

      return endpoints;
   }

   private static async Task<IResult> CreateCloudHostAsync(
      HttpContext context,
      CreateCloudHostRequest request,
      IDataStore dataStore,
      IServerLicenseValidator licenseValidator,
      CloudHostProvisioningService provisioning,
      CancellationToken cancellationToken) {
      // Create asks IsAtlasAuthorizedAsync, while list reads GetStatusAsync().IsAuthorized, so the
      // two routes use different licensing calls.
      if (!await licenseValidator.IsAtlasAuthorizedAsync(cancellationToken))
         return TypedResults.Conflict(new { error = "Atlas cloud hosting requires a licensing server binding ID. Connect to a licensing server first." });

      var host = await dataStore.CreateCloudHostAsync(request, cancellationToken);
      // Provisioning starts here only when the stored host is Pending and
      // NextProvisionAttemptAtUtc is DateTimeOffset.MinValue; otherwise this handler starts
      // nothing. CancellationToken.None keeps a client disconnect from cancelling the work, and
      // because the task is discarded its exceptions are not seen by this method.
      if (host.CurrentProvisionStatus == CloudHostProvisionStatus.Pending && host.NextProvisionAttemptAtUtc == DateTimeOffset.MinValue)
         _ = provisioning.TryProvisionAsync(host.Id, CancellationToken.None);

      // Answers 201 with the new host's URL in Location and the stored host as the body.
      return TypedResults.Created($"/api/v1/management/cloud/hosts/{host.Id}", host);
   }

   private static async Task<IResult> ListCloudHostsAsync(
      HttpContext context,
      IDataStore dataStore,
      IServerLicenseValidator licenseValidator,
      bool includeDeleted = false,
      CancellationToken cancellationToken = default) {
      var licensing = await licenseValidator.GetStatusAsync(cancellationToken);
      if (!licensing.IsAuthorized)
         return TypedResults.Conflict(new { error = "Atlas cloud hosting is unavailable without licensing server authorisation." });

      // includeDeleted binds from the query string and is false when absent.
      var hosts = await dataStore.ListCloudHostsAsync(includeDeleted, cancellationToken);
      return TypedResults.Ok(hosts);
   }

   private static async Task<IResult> GetCloudHostAsync(
      HttpContext context,
      Guid hostId,
      IDataStore dataStore,
      CancellationToken cancellationToken) {
      var host = await dataStore.GetCloudHostAsync(hostId, cancellationToken);
      return host is null ? TypedResults.NotFound() : TypedResults.Ok(host);
   }

   private static async Task<IResult> RetryCloudHostProvisionAsync(
      HttpContext context,
      Guid hostId,
      IDataStore dataStore,
      CloudHostProvisioningService provisioning,
      CancellationToken cancellationToken) {
      var host = await dataStore.GetCloudHostAsync(hostId, cancellationToken);
      if (host is null)
         return TypedResults.NotFound();

      // An existing ticket is retried by its own Id; a host with no ticket gets a fresh
      // provisioning attempt instead.
      var ticket = await dataStore.GetLatestCloudProvisioningTicketAsync(hostId, cancellationToken);
      if (ticket is not null)
         _ = provisioning.RetryAsync(hostId, ticket.Id, CancellationToken.None);
      else
         _ = provisioning.TryProvisionAsync(hostId, CancellationToken.None);

      // 202 is returned once a task has been started, so retryQueued: true says nothing about
      // whether provisioning succeeds.
      return TypedResults.Accepted($"/api/v1/management/cloud/hosts/{hostId}", new { retryQueued = true, hostId });
   }

   private static async Task<IResult> DeleteCloudHostAsync(
      HttpContext context,
      Guid hostId,
      IDataStore dataStore,
      CancellationToken cancellationToken) {
      var host = await dataStore.GetCloudHostAsync(hostId, cancellationToken);
      if (host is null)
         return TypedResults.NotFound();
      // The existence check runs first, so an unknown host gets 404 even for a request that would
      // be forbidden.
      if (!HostOwnershipHandling.IsManagementUiRequest(context))
         return TypedResults.Forbid();

      // userSubject is null when the NameIdentifier claim is absent and is passed on unchanged.
      var userSubject = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
      await dataStore.SoftDeleteCloudHostAsync(hostId, userSubject, cancellationToken);
      return TypedResults.NoContent();
   }
}
