/*
 * Maps a GET dashboard route under /management/pki that checks the certificates.read permission,
 * computes a PKI summary and returns it in response form.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Aggregate PKI dashboard endpoint.
/// Returns dashboard metrics, health, activity and capability status.
/// </summary>
internal static class PkiDashboardManagementEndpoints {
		public static void MapPkiDashboardManagementEndpoints(this WebApplication app) {
				// The requirement added here applies to every route mapped on this group, not just
				// the dashboard.
				var group = app.MapAlreLioApiGroup("/management/pki")
					.RequireCertificateLicense();

				group.MapGet("/dashboard", async (HttpContext ctx,
						IManagementAuthorizer authz,
						[FromServices] IPkiDashboardSummaryService summaryService,
						CancellationToken ct) =>
				{
					// A non-null result is the refusal to return, so the summary is computed only
					// for callers who pass the check.
					var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
					if (denied != null) return denied;

					PkiDashboardSummary summary = await summaryService.ComputeSummaryAsync(ct)
							.ConfigureAwait(false);
					return Results.Ok(PkiDashboardPresentation.ToResponse(summary));
				})
				.WithSummary("PKI dashboard aggregate metrics, health, activity, and capability status")
				.WithTags("Management — PKI");
		}
}
