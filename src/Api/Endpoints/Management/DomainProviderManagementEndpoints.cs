/*
 * Registers management HTTP routes under the licensed "/management/domain" group for listing,
 * attaching and detaching DNS providers on a domain, and for reloading a domain's records from its
 * providers by zone transfer (AXFR). Each route checks a permission first and resolves its
 * optional services from the request, answering 503 when a required one is absent. Attach and
 * detach run inside a tracked task when task tracking is registered, and reload configuration
 * after the change so the next read sees it. AXFR work, whether manual or right after an attach,
 * marks the provider Running, fetches the zone, upserts the fetched records into the catalogue and
 * marks the provider Failed when any step fails.
 */
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Background;
using AlreLio.Persistence;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// JSON management routes for DNS providers attached to a domain.
/// </summary>
internal static class DomainProviderManagementEndpoints
{
	/// <summary>
	/// Maps the provider routes with the default "dns-provider" segment and the record routes on
	/// one group, so every route here needs the DNS licence.
	/// </summary>
	public static void MapDomainProviderManagementEndpoints(this WebApplication app)
	{
		RouteGroupBuilder api = app.MapAlreLioApiGroup("/management/domain")
			.RequireDNSLicense();

		MapDnsSurface(api);
		DNSRecordEndpoints.MapDNSRecordRoutes(api);
	}

	/// <summary>
	/// Never throws except on cancellation; every other outcome becomes a row whose Result is
	/// "skipped", "failed" or "succeeded", and the refresh-all builder counts rows by these exact
	/// words, compared case-insensitively.
	/// </summary>
	private static async Task<DNSProviderRefreshResultResponse> RefreshProviderAxfrAsync(
		string DNSName,
		DNSProvider provider,
		ICatalogueDNSRecordMutationService DNSRecords,
		ILogger logger,
		CancellationToken ct)
	{
		string providerTypeSlug = DNSProviderTypeJsonConverter.ToJsonValue(provider.ProviderType);
		// A blank Name falls back to the type slug for messages only; the row itself still carries
		// the raw provider.Name.
		string displayName = string.IsNullOrWhiteSpace(provider.Name)
			? DNSProviderTypeJsonConverter.ToJsonValue(provider.ProviderType)
			: provider.Name;

		// Skipped providers return before any sync status is written, so their stored status stays
		// as it was.
		if (provider.ProviderType != DNSProviderType.Bind &&
			provider.ProviderType != DNSProviderType.Rfc2136)
		{
			return new DNSProviderRefreshResultResponse(
				provider.Id,
				providerTypeSlug,
				provider.Name,
				provider.ServerAddress,
				"skipped",
				displayName + ": AXFR reload is only available for Bind/RFC2136 providers.");
		}

		// A Bind or RFC2136 provider with a blank server address is also skipped without touching
		// its status.
		if (string.IsNullOrWhiteSpace(provider.ServerAddress))
		{
			return new DNSProviderRefreshResultResponse(
				provider.Id,
				providerTypeSlug,
				provider.Name,
				provider.ServerAddress,
				"skipped",
				displayName + ": server address is missing.");
		}

		try
		{
			// Running is set before the transfer so that any failure path below can overwrite it
			// with Failed and a timestamp.
			await DNSRecords.SetExternalZoneSyncStatusAsync(
				DNSName,
				provider.Id,
				DNSProviderSyncStatus.Running,
				null,
				ct).ConfigureAwait(false);

			// An empty credential is passed as null, so "" and a missing credential reach the
			// fetcher the same way.
			DNSAxfrFetchResult fetch = await DNSAxfrRecordsFetcher.FetchAsync(
				DNSName,
				provider.ServerAddress,
				provider.TsigAlgorithm,
				string.IsNullOrEmpty(provider.Credential) ? null : provider.Credential,
				logger,
				ct).ConfigureAwait(false);

			if (!fetch.Ok)
			{
				await DNSRecords.SetExternalZoneSyncStatusAsync(
					DNSName,
					provider.Id,
					DNSProviderSyncStatus.Failed,
					DateTime.UtcNow,
					ct).ConfigureAwait(false);

				return new DNSProviderRefreshResultResponse(
					provider.Id,
					providerTypeSlug,
					provider.Name,
					provider.ServerAddress,
					"failed",
					fetch.FailureReason ?? "AXFR did not succeed.");
			}

			// A false result means the catalogue write matched nothing for this domain and
			// provider, which is reported as a failure rather than a success with zero records.
			bool persisted = await DNSRecords.UpsertExternalAsync(
				DNSName,
				provider.Id,
				fetch.Records,
				ct).ConfigureAwait(false);

			if (!persisted)
			{
				await DNSRecords.SetExternalZoneSyncStatusAsync(
					DNSName,
					provider.Id,
					DNSProviderSyncStatus.Failed,
					DateTime.UtcNow,
					ct).ConfigureAwait(false);

				return new DNSProviderRefreshResultResponse(
					provider.Id,
					providerTypeSlug,
					provider.Name,
					provider.ServerAddress,
					"failed",
					"Catalogue write did not update this provider (domain or attach missing).");
			}

			return new DNSProviderRefreshResultResponse(
				provider.Id,
				providerTypeSlug,
				provider.Name,
				provider.ServerAddress,
				"succeeded",
				null);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown before the general handler can stamp Failed, so the whole
			// request cancels instead of producing a "failed" row.
			throw;
		}
		catch (Exception ex)
		{
			// The full exception goes only to the log; the caller receives a fixed message that
			// carries no exception detail.
			logger.LogWarning(
				ex,
				"Manual AXFR provider refresh failed for {DNSName}/{ProviderId}.",
				DNSName,
				provider.Id);
			// Stamping the failure is best effort. If it throws, only a warning is logged, and the
			// provider may stay in Running while the caller still receives a "failed" row.
			try
			{
				await DNSRecords.SetExternalZoneSyncStatusAsync(
					DNSName,
					provider.Id,
					DNSProviderSyncStatus.Failed,
					DateTime.UtcNow,
					ct).ConfigureAwait(false);
			}
			catch (Exception stamp) when (stamp is not OperationCanceledException)
			{
				logger.LogWarning(
					stamp,
					"Failed to persist failed sync status after AXFR refresh error for {DNSName}/{ProviderId}.",
					DNSName,
					provider.Id);
			}

			return new DNSProviderRefreshResultResponse(
				provider.Id,
				providerTypeSlug,
				provider.Name,
				provider.ServerAddress,
				"failed",
				"The zone transfer could not be completed. Try again or contact support.");
		}
	}

	/// <summary>
	/// Runs one tracked AXFR for a provider that was just attached. Providers of other types, or
	/// with a blank server address, return without creating a task. Non-cancellation errors are
	/// logged and swallowed, so a failed transfer does not turn a successful attach into an error
	/// response.
	/// </summary>
	private static async Task TryTrackAxfrPollAfterAttachAsync(
		string DNSName,
		DNSProvider provider,
		ICatalogueDNSRecordMutationService DNSRecords,
		ITaskTrackingService tasks,
		string requestedBy,
		string correlationId,
		ILogger logger,
		CancellationToken ct)
	{
		// Only Bind/RFC2136 providers support AXFR
		switch (provider.ProviderType)
		{
			case DNSProviderType.Bind:
			case DNSProviderType.Rfc2136:
				if (string.IsNullOrWhiteSpace(provider.ServerAddress))
				{
					return;
				}

				// The id is copied into a local so the delegate and the log call below share one
				// value.
				Guid providerId = provider.Id;
				try
				{
					// The delegate throws InvalidOperationException on a failed fetch or write,
					// after stamping Failed, so no payload is returned for a failed transfer.
					await tasks.TrackAsync(
						taskType: "dns.axfr.poll",
						requestedBy: requestedBy,
						correlationId: correlationId,
						previousStateJson: null,
						executeAndDescribePayloadAsync: async () =>
						{
							await DNSRecords.SetExternalZoneSyncStatusAsync(
								DNSName,
								providerId,
								DNSProviderSyncStatus.Running,
								null,
								ct).ConfigureAwait(false);

							using CancellationTokenSource axfrCts =
								CancellationTokenSource.CreateLinkedTokenSource(ct);
							// The 30-second limit applies only to the fetch; the status writes and
							// the upsert use the request token ct and have no such cap.
							axfrCts.CancelAfter(TimeSpan.FromSeconds(30));

							DNSAxfrFetchResult fetch = await DNSAxfrRecordsFetcher.FetchAsync(
								DNSName,
								provider.ServerAddress,
								provider.TsigAlgorithm,
								string.IsNullOrEmpty(provider.Credential) ? null : provider.Credential,
								logger,
								axfrCts.Token).ConfigureAwait(false);

							if (!fetch.Ok)
							{
								await DNSRecords.SetExternalZoneSyncStatusAsync(
									DNSName,
									providerId,
									DNSProviderSyncStatus.Failed,
									DateTime.UtcNow,
									ct).ConfigureAwait(false);

								throw new InvalidOperationException(
									fetch.FailureReason ?? "AXFR transfer did not succeed.");
							}

							bool persisted = await DNSRecords.UpsertExternalAsync(
								DNSName,
								providerId,
								fetch.Records,
								ct).ConfigureAwait(false);

							if (!persisted)
							{
								await DNSRecords.SetExternalZoneSyncStatusAsync(
									DNSName,
									providerId,
									DNSProviderSyncStatus.Failed,
									DateTime.UtcNow,
									ct).ConfigureAwait(false);

								throw new InvalidOperationException(
									"AXFR ingest did not update the catalogue (domain or provider row missing).");
							}


							// IntervalSeconds is always 0 here (a one-off transfer), and the record count is the number
							// fetched, not the number that changed.
							return JsonSerializer.Serialize(
								new DNSAxfrPollTaskPayload(
									DNSName,
									provider.Id,
									provider.ProviderType.ToString(),
									provider.Name,
									provider.ServerAddress,
									IntervalSeconds: 0,
									fetch.Records.Count,
									DateTime.UtcNow),
								DNSJsonContext.Default.DNSAxfrPollTaskPayload);
						},
						ct: ct).ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					logger.LogWarning(
						ex,
						"Tracked AXFR after attach failed for {DNSName}/{ProviderId}.",
						DNSName,
						providerId);
				}

				break;

			default:
				break;
		}
	}

	/// <summary>
	/// All four routes share the "/{DNSName}/{segment}" prefix; the segment is a parameter so the
	/// same handlers can be mounted under another path name.
	/// </summary>
	internal static void MapDnsSurface(RouteGroupBuilder api, string DNSProviderSegment = "dns-provider")
	{
		api.MapGet("/{DNSName}/" + DNSProviderSegment, (
				string DNSName,
				HttpContext ctx,
				IManagementAuthorizer authz,
				IAlreLioConfigurationService configuration) =>
			{
				// Listing needs "domains.read"; the attach, detach and refresh routes all need
				// "domains.write".
				IResult? denied = ManagementAuth.Require(ctx, authz, "domains.read");
				if (denied is not null)
				{
					return denied;
				}

				// Domain names match case-insensitively, so a request for "Example.COM" finds a
				// configured "example.com".
				ManagedDNSDomain? row = configuration.LoadConfiguration().DNSDomains.FirstOrDefault(d =>
					d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
				if (row is null)
				{
					return Results.NotFound();
				}

				return Results.Ok(DomainManagementMapper.MapProviders(row));
			})
			.WithSummary("List DNS providers attached to a domain")
			.WithTags("Management — Domains");

		api.MapPut("/{DNSName}/" + DNSProviderSegment + "/{providerId:guid}", async (
				string DNSName,
				Guid providerId,
				AttachDNSProviderRequest? body,
				HttpContext ctx,
				IManagementAuthorizer authz,
				IAlreLioConfigurationService configuration) =>
			{
				IResult? denied = ManagementAuth.Require(ctx, authz, "domains.write");
				if (denied is not null)
				{
					return denied;
				}

				IDomainDNSProviderLinkMutationService? links =
					ctx.RequestServices.GetService<IDomainDNSProviderLinkMutationService>();
				if (links is null)
				{
					return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
				}

				try
				{
					// A missing body or a missing flag means the zone is not created.
					bool createZoneIfMissing = body?.CreateZoneIfMissing ?? false;

					ITaskTrackingService? attachTasks =
						ctx.RequestServices.GetService<ITaskTrackingService>();
					string attachRequestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
					string attachCorrelationId = ctx.TraceIdentifier;

					// With or without tracking, the attach is followed by a configuration reload,
					// because the read-back below uses the loaded configuration.
					if (attachTasks is not null)
					{
						await attachTasks.TrackAsync(
							taskType: "provider.attach",
							requestedBy: attachRequestedBy,
							correlationId: attachCorrelationId,
							previousStateJson: null,
							executeAndDescribePayloadAsync: async () =>
							{
								await links.AttachAsync(
									DNSName,
									providerId,
									createZoneIfMissing).ConfigureAwait(false);
								configuration.ReloadConfiguration();
								return JsonSerializer.Serialize(
									new DNSProviderLinkTaskPayload(DNSName, providerId),
									DNSJsonContext.Default.DNSProviderLinkTaskPayload);
							},
							ct: ctx.RequestAborted).ConfigureAwait(false);
					}
					else
					{
						await links.AttachAsync(DNSName, providerId, createZoneIfMissing).ConfigureAwait(false);
						configuration.ReloadConfiguration();
					}

					// Reading back after the reload confirms the link; a domain or provider that
					// is not visible afterwards gives 404.
					ManagedDNSDomain? after = configuration.LoadConfiguration().DNSDomains.FirstOrDefault(d =>
						d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
					if (after is null)
					{
						return Results.NotFound();
					}

					DNSProvider? provider = after.Providers.FirstOrDefault(x => x.Id == providerId);
					if (provider is null)
					{
						return Results.NotFound();
					}

					ICatalogueDNSRecordMutationService? DNSRecords =
						ctx.RequestServices.GetService<ICatalogueDNSRecordMutationService>();
					// The post-attach transfer runs only when both tracking and the record service
					// are registered, and it is awaited, so the response waits for the fetch (up
					// to 30 seconds) and the catalogue write.
					if (attachTasks is not null && DNSRecords is not null)
					{
						await TryTrackAxfrPollAfterAttachAsync(
							DNSName,
							provider,
							DNSRecords,
							attachTasks,
							attachRequestedBy,
							attachCorrelationId,
							ctx.RequestServices.GetRequiredService<ILoggerFactory>()
								.CreateLogger(nameof(DomainProviderManagementEndpoints)),
							ctx.RequestAborted).ConfigureAwait(false);
					}

					// The response exposes HasCredential instead of the credential. Its sync
					// fields come from the provider read before the post-attach transfer, so they
					// do not show that transfer's result.
					DNSProviderResponse response = new(
						provider.Id,
						DNSProviderTypeJsonConverter.ToJsonValue(provider.ProviderType),
						provider.ServerAddress,
						DNSProviderControlCapabilityKindJsonConverter.ToJsonValue(provider.CapabilityKind),
						provider.RndcPort,
						HasCredential: !string.IsNullOrEmpty(provider.Credential),
						provider.TsigAlgorithm,
						provider.TsigKeyName,
						provider.LastSyncAttemptAtUtc,
						provider.LastSyncedAtUtc,
						DomainManagementMapper.SyncStatusSlug(provider.ExternalSyncStatus),
						provider.Name);

					return Results.Ok(response);
				}
				catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
				{
					return Results.NotFound();
				}
				catch (ArgumentException ex)
				{
					// An AXFR-related argument error on a Bind provider with ZoneOnly capability
					// becomes 409 with manualRefreshAvailable set to true; any other argument
					// error, including this one when the provider service or row is missing,
					// becomes 400.
					if (!string.IsNullOrWhiteSpace(ex.Message) &&
						ex.Message.Contains("AXFR", StringComparison.OrdinalIgnoreCase))
					{
						ICatalogueDNSProviderMutationService? providers =
							ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
						DNSProviderEntity? providerRow = providers is null
							? null
							: await providers.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
						bool axfrManualOnly =
							providerRow is not null &&
							providerRow.ProviderType == DNSProviderType.Bind &&
							providerRow.CapabilityKind == DNSProviderControlCapabilityKind.ZoneOnly;

						if (axfrManualOnly)
						{
							return Results.Conflict(new
							{
								error = ManagementApiErrors.MapArgument(ex.Message),
								manualRefreshAvailable = true,
								DNSName,
								providerId
							});
						}
					}

					return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
				}
			})
			.WithSummary("Attach an existing DNS provider to a domain (idempotent)")
			.WithTags("Management — Domains");

		// Detach answers 204 on success and 404 when the link service reports "not found" in its
		// message.
		api.MapDelete("/{DNSName}/" + DNSProviderSegment + "/{providerId:guid}", async (
				string DNSName,
				Guid providerId,
				HttpContext ctx,
				IManagementAuthorizer authz,
				IAlreLioConfigurationService configuration) =>
			{
				IResult? denied = ManagementAuth.Require(ctx, authz, "domains.write");
				if (denied is not null)
				{
					return denied;
				}

				IDomainDNSProviderLinkMutationService? links =
					ctx.RequestServices.GetService<IDomainDNSProviderLinkMutationService>();
				if (links is null)
				{
					return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
				}

				try
				{
					ITaskTrackingService? detachTasks =
						ctx.RequestServices.GetService<ITaskTrackingService>();
					string detachRequestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
					string detachCorrelationId = ctx.TraceIdentifier;

					if (detachTasks is not null)
					{
						await detachTasks.TrackAsync(
							taskType: "provider.detach",
							requestedBy: detachRequestedBy,
							correlationId: detachCorrelationId,
							previousStateJson: null,
							executeAndDescribePayloadAsync: async () =>
							{
								// The configuration is reloaded only after the detach completes,
								// inside the same tracked delegate, so the task covers both steps.
								await links.DetachAsync(DNSName, providerId).ConfigureAwait(false);
								configuration.ReloadConfiguration();
								return JsonSerializer.Serialize(
									new DNSProviderLinkTaskPayload(DNSName, providerId),
									DNSJsonContext.Default.DNSProviderLinkTaskPayload);
							},
							ct: ctx.RequestAborted).ConfigureAwait(false);
					}
					else
					{
						await links.DetachAsync(DNSName, providerId).ConfigureAwait(false);
						configuration.ReloadConfiguration();
					}

					return Results.NoContent();
				}
				catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
				{
					return Results.NotFound();
				}
			})
			.WithSummary("Detach a DNS provider from a domain")
			.WithTags("Management — Domains");

		// Reloads every provider attached to the domain and returns one row per provider with
		// totals, plus the tracking task id when tracking is available.
		api.MapPost("/{DNSName}/" + DNSProviderSegment + "/refresh", async (
				string DNSName,
				HttpContext ctx,
				IManagementAuthorizer authz,
				IAlreLioConfigurationService configuration) =>
			{
				IResult? denied = ManagementAuth.Require(ctx, authz, "domains.write");
				if (denied is not null)
				{
					return denied;
				}

				ICatalogueDNSRecordMutationService? DNSRecords =
					ctx.RequestServices.GetService<ICatalogueDNSRecordMutationService>();
				if (DNSRecords is null)
				{
					return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
				}

				ITaskTrackingService? tasks =
					ctx.RequestServices.GetService<ITaskTrackingService>();
				string requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
				string correlationId = ctx.TraceIdentifier;

				// Reloading before the existence check lets the check see the current
				// configuration instead of a cached copy.
				configuration.ReloadConfiguration();
				if (!configuration.LoadConfiguration().DNSDomains.Any(d =>
						d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase)))
				{
					return Results.NotFound();
				}

				DNSProviderRefreshAllResponse? response = null;

				if (tasks is not null)
				{
					// The delegate stores its result in the captured response variable; if
					// TrackAsync returns without having set it, the route answers 500 instead of
					// an empty body.
					AlreLioTaskEntity task = await tasks.TrackAsync(
						taskType: "dns.axfr.poll",
						requestedBy: requestedBy,
						correlationId: correlationId,
						previousStateJson: null,
						executeAndDescribePayloadAsync: async () =>
						{
							DNSProviderRefreshAllResponse r = await BuildRefreshAllResponseAsync().ConfigureAwait(false);
							response = r;
							return JsonSerializer.Serialize(r, DNSJsonContext.Default.DNSProviderRefreshAllResponse);
						},
						ct: ctx.RequestAborted).ConfigureAwait(false);

					Guid? trackingTaskId = task.Id;
					// The task id is only known after TrackAsync returns, so it is added to the
					// already built response with a "with" copy.
					return response is { } r2
						? Results.Ok(r2 with { TaskId = trackingTaskId })
						: Results.StatusCode(StatusCodes.Status500InternalServerError);
				}

				// Without tracking the same builder runs directly and TaskId stays null.
				response = await BuildRefreshAllResponseAsync().ConfigureAwait(false);
				return Results.Ok(response);

				// Reloads again and uses First, which relies on the existence check above having
				// found the domain; a domain removed in between would make First throw.
				async Task<DNSProviderRefreshAllResponse> BuildRefreshAllResponseAsync()
				{
					configuration.ReloadConfiguration();
					ManagedDNSDomain domain = configuration.LoadConfiguration().DNSDomains.First(d =>
						d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
					ILogger logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>()
						.CreateLogger(nameof(DomainProviderManagementEndpoints));

					// Ordering by provider type and then id gives a stable row order between
					// calls.
					DNSProvider[] providers = domain.Providers
						.OrderBy(p => p.ProviderType)
						.ThenBy(p => p.Id)
						.ToArray();

					// One slot per provider is allocated up front; each concurrent refresh writes
					// only its own index, so the array needs no locking.
					DNSProviderRefreshResultResponse[] rows =
						new DNSProviderRefreshResultResponse[providers.Length];

					Task[] tasks = providers
						.Select((provider, index) => RefreshOneAsync(provider, index))
						.ToArray();

					// All transfers run in parallel; for three providers, three
					// RefreshProviderAxfrAsync calls are in flight and fill rows[0] to rows[2].
					await Task.WhenAll(tasks).ConfigureAwait(false);
					// Reloading after every transfer has finished makes the sync state written
					// during the refresh visible to later reads.
					configuration.ReloadConfiguration();

					// For two Bind providers that succeed and one provider of another type, the
					// totals are 3, succeeded 2, failed 0 and skipped 1.
					int succeeded = rows.Count(r => r.Result.Equals("succeeded", StringComparison.OrdinalIgnoreCase));
					int failed = rows.Count(r => r.Result.Equals("failed", StringComparison.OrdinalIgnoreCase));
					int skipped = rows.Count(r => r.Result.Equals("skipped", StringComparison.OrdinalIgnoreCase));

					return new DNSProviderRefreshAllResponse(
						DNSName,
						rows.Length,
						succeeded,
						failed,
						skipped,
						rows,
						null);

					// Each refresh uses the request's abort token, so a cancelled request cancels
					// every transfer still running.
					async Task RefreshOneAsync(DNSProvider provider, int index)
					{
						rows[index] = await RefreshProviderAxfrAsync(
							DNSName,
							provider,
							DNSRecords,
							logger,
							ctx.RequestAborted).ConfigureAwait(false);
					}
				}
			})
			.WithSummary("Run AXFR reload for all DNS providers attached to a domain")
			.WithTags("Management — Domains");
	}
}
