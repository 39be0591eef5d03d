/*
 * Serves read-only management endpoints that list certificate issuance requests and show one
 * request in detail, under both a singular and a plural route prefix, each gated by the
 * certificate license. The list route reads database rows into a private flat record and turns
 * each into a response. That response adds parsed subject alternative names, an inferred parent
 * DNS zone, a formatted failure reason and next-step hints. The detail route loads its model
 * through a detail service and maps it the same way, adding key algorithm and CSR inspection
 * fields. Both routes check the "certificates.read" permission before reading any data.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Data;
using AlreLio.Shared.Certificate;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Api.Endpoints.Management;

internal static class CertificateRequestManagementEndpoints
{
    public static void MapCertificateRequestManagementEndpoints(this WebApplication app)
    {
        // Both groups get identical handlers, so "/certificate-request" and
        // "/certificate-requests" answer the same list and detail routes; dropping either one
        // breaks callers that use that prefix.
        var singular = app.MapAlreLioApiGroup("/management/certificate-request").RequireCertificateLicense();
        var plural = app.MapAlreLioApiGroup("/management/certificate-requests").RequireCertificateLicense();

        MapListEndpoints(singular);
        MapListEndpoints(plural);
    }

    private static CertificateRequestListItemResponse ToListResponse(CertificateRequestRow row)
    {
        // Subject alternative names are stored as JSON text and parsed here, in memory after the
        // query has run, not inside the database projection.
        var subjectAlternativeNames = CertificateAuthorityOrchestrator.ParseSubjectAlternativeNames(row.SubjectAlternativeNamesJson);
        // List rows carry no parent zone, so it is inferred from the primary DNS name; the detail
        // path uses the zone already on its model.
        var parentDNSZone = CertificateRequestDiagnostics.InferParentDNSZone(row.PrimaryDNSName);
        // The failure reason is formatted before the next steps are built, so the hints are based
        // on the mapped text rather than the stored raw text; the detail mapping keeps the same
        // order.
        var failureReason = FormatFailureReason(row.Status, row.FailureReason);
        var nextSteps = CertificateRequestDiagnostics.BuildNextSteps(
            row.Status,
            failureReason,
            row.PrimaryDNSName,
            parentDNSZone);

        return new CertificateRequestListItemResponse(
            row.Id,
            row.IdAgent,
            row.AgentName,
            row.PrimaryDNSName,
            subjectAlternativeNames,
            parentDNSZone,
            FormatStatus(row.Status),
            FormatKeySource(row.KeySource),
            row.IdCaProfile,
            row.IdManagedCertificate,
            row.IdCaProfileBackendUsed,
            row.CreatedAtUtc,
            row.CompletedAtUtc,
            failureReason,
            nextSteps);
    }

    private static string FormatStatus(CertificateRequestStatusKind status)
    {
        return CertificateRequestStatusFormatting.ToJsonStatus(status);
    }

    private static string FormatKeySource(CertificateKeySourceKind value)
    {
        // Any value other than the two named kinds falls through to "either".
        return value switch
        {
            CertificateKeySourceKind.ServerGenerated => "server_generated",
            CertificateKeySourceKind.ClientSupplied => "client_supplied",
            _ => "either"
        };
    }

    private static string FormatKeyAlgorithm(CertificateKeyAlgorithmKind value)
    {
        // The five named algorithms map to lower-case tokens; any other value, including an unset
        // one, becomes "either".
        return value switch
        {
            CertificateKeyAlgorithmKind.Rsa2048 => "rsa_2048",
            CertificateKeyAlgorithmKind.Rsa4096 => "rsa_4096",
            CertificateKeyAlgorithmKind.EcdsaP256 => "ecdsa_p256",
            CertificateKeyAlgorithmKind.EcdsaP384 => "ecdsa_p384",
            CertificateKeyAlgorithmKind.EcdsaP521 => "ecdsa_p521",
            _ => "either"
        };
    }

    private static CertificateRequestDetailResponse ToDetailResponse(CertificateRequestDetailModel model)
    {
        var failureReason = FormatFailureReason(model.Status, model.FailureReason);
        var nextSteps = CertificateRequestDiagnostics.BuildNextSteps(
            model.Status,
            failureReason,
            model.PrimaryDNSName,
            model.ParentDNSZone);

        // The CSR key object is built only when an inspection result exists; otherwise it is null,
        // and the inspection error field carries whatever the model reports.
        return new CertificateRequestDetailResponse(
            model.Id,
            model.AgentId,
            model.AgentName,
            model.PrimaryDNSName,
            model.SubjectAlternativeNames,
            model.ParentDNSZone,
            CertificateRequestStatusFormatting.ToJsonStatus(model.Status),
            FormatKeySource(model.KeySource),
            FormatKeyAlgorithm(model.KeyAlgorithm),
            model.CaProfileId,
            model.ManagedCertificateId,
            model.CaProfileBackendUsedId,
            model.CsrSubmittedByAgent,
            model.CsrSubjectSource,
            ToSubjectResponse(model.CsrInspection?.Subject),
            model.CsrInspection is null
                ? null
                : new CertificateRequestCsrKeyResponse(
                    model.CsrInspection.PublicKey.Algorithm,
                    model.CsrInspection.PublicKey.KeySizeBits),
            model.CsrInspectError,
            model.CreatedAtUtc,
            model.CompletedAtUtc,
            failureReason,
            nextSteps);
    }

    /// <summary>
    /// Null or whitespace reasons are returned unchanged, and only Denied or Failed statuses go
    /// through the issuance-failure mapping. For example, Failed with "x" returns the mapped text
    /// of "x", while any other status with "x" returns "x" as is.
    /// </summary>
    private static string? FormatFailureReason(CertificateRequestStatusKind status, string? failureReason)
    {
        if (string.IsNullOrWhiteSpace(failureReason))
        {
            return failureReason;
        }

        if (status != CertificateRequestStatusKind.Denied &&
            status != CertificateRequestStatusKind.Failed)
        {
            return failureReason;
        }

        return ManagementApiErrors.MapIssuanceFailure(failureReason);
    }

    private static CertificateSubjectDetailResponse? ToSubjectResponse(CsrSubjectFields? subject)
    {
        if (subject is null)
        {
            return null;
        }

        return new CertificateSubjectDetailResponse(
            subject.CommonName,
            subject.Organization,
            subject.OrganizationalUnit,
            subject.Locality,
            subject.StateOrProvince,
            subject.Country,
            subject.EmailAddress);
    }

    /// <summary>
    /// Flat projection target for the list query: the agent name is read through the navigation
    /// inside the select, so the query loads only these columns instead of whole entities.
    /// </summary>
    private sealed record CertificateRequestRow(
        Guid Id,
        Guid IdAgent,
        string AgentName,
        string PrimaryDNSName,
        string SubjectAlternativeNamesJson,
        CertificateRequestStatusKind Status,
        CertificateKeySourceKind KeySource,
        Guid? IdCaProfile,
        Guid? IdManagedCertificate,
        Guid? IdCaProfileBackendUsed,
        DateTime CreatedAtUtc,
        DateTime? CompletedAtUtc,
        string? FailureReason);

    internal static void MapListEndpoints(IEndpointRouteBuilder group)
    {
        group.MapGet("/", async (HttpContext ctx, IManagementAuthorizer authz,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct) =>
            {
                // The permission check runs first and returns the denial result before any
                // database context is created.
                if (ManagementAuth.Require(ctx, authz, "certificates.read") is { } denied) return denied;
                // A short-lived context from the factory is disposed when the handler finishes.
                await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                // Read-only, so change tracking is off; rows come back newest first by creation
                // time.
                var rows = await db.CertificateRequests.AsNoTracking()
                    .OrderByDescending(r => r.CreatedAtUtc)
                    .Select(r => new CertificateRequestRow(
                        r.Id,
                        r.IdAgent,
                        r.Agent.Name,
                        r.PrimaryDNSName,
                        r.SubjectAlternativeNamesJson,
                        r.Status,
                        r.KeySource,
                        r.IdCaProfile,
                        r.IdManagedCertificate,
                        r.IdCaProfileBackendUsed,
                        r.CreatedAtUtc,
                        r.CompletedAtUtc,
                        r.FailureReason))
                    .ToListAsync(ct).ConfigureAwait(false);

                // Each row is converted to its response in memory, which is where the JSON parsing
                // and diagnostics above run.
                return Results.Ok(rows.Select(ToListResponse));
            })
            .WithSummary("List recent certificate issuance requests");

        // The guid route constraint means an id that is not a GUID never reaches this handler.
        group.MapGet("/{id:guid}", async (Guid id, HttpContext ctx, IManagementAuthorizer authz,
                [FromServices] ICertificateRequestDetailService details,
                CancellationToken ct) =>
            {
                if (ManagementAuth.Require(ctx, authz, "certificates.read") is { } denied) return denied;

                // A null model from the service becomes 404; otherwise the model is mapped to the
                // detail response.
                var model = await details.GetAsync(id, ct).ConfigureAwait(false);
                return model is null
                    ? Results.NotFound()
                    : Results.Ok(ToDetailResponse(model));
            })
            .WithSummary("Get certificate issuance request detail including CSR subject");
    }
}
