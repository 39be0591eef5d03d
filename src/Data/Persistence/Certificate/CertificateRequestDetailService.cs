/*
 * Builds an operator-facing detail view of one certificate request. GetAsync opens a short-lived
 * database context and loads the request row with its agent, without change tracking. It returns
 * null when no row has the id. It then asks the subject resolver for the CSR subject, falling back
 * to an "unavailable" source with an explanatory error. It derives the parent DNS zone and
 * next-step hints from the stored name, status and failure reason before assembling the model.
 */
using AlreLio.Shared;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Loads a certificate request with its agent and resolves the CSR subject through the subject resolver.</summary>
public sealed class CertificateRequestDetailService : ICertificateRequestDetailService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly ICertificateCsrSubjectResolver _csrSubjectResolver;

    public CertificateRequestDetailService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICertificateCsrSubjectResolver csrSubjectResolver)
    {
        _dbFactory = dbFactory;
        _csrSubjectResolver = csrSubjectResolver;
    }

    /// <inheritdoc />
    public async Task<CertificateRequestDetailModel?> GetAsync(
        Guid requestId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var row = await db.CertificateRequests
            .AsNoTracking()
            .Include(r => r.Agent)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            .ConfigureAwait(false);

        if (row == null)
        {
            return null;
        }


        var parsedSans = CertificateAuthorityOrchestrator.ParseSubjectAlternativeNames(
            row.SubjectAlternativeNamesJson);
        var sans = parsedSans;

        string? csrInspectError = null;
        CsrSubjectInspection? inspection = null;

        string csrSource;
        var resolved = await _csrSubjectResolver.ResolveForRequestAsync(row, ct).ConfigureAwait(false);
        if (resolved is not null)
        {
            csrSource = resolved.Source;
            // A resolved subject with no public key still gets placeholder "n/a" key info, so the
            // inspection always carries both a subject and a key entry.
            inspection = new(resolved.Subject, resolved.PublicKey ?? new CsrPublicKeyInfo("n/a", null));
        }
        else
        {
            csrSource = "unavailable";
            // The message depends on key source: client-supplied requests should already have a
            // stored CSR, while other requests only get one once processed or issued.
            csrInspectError = row.KeySource == CertificateKeySourceKind.ClientSupplied
                ? "No CSR was stored for this request."
                : "CSR subject is not available until the request is processed or issued.";
        }

        var parent = CertificateRequestDiagnostics.InferParentDNSZone(row.PrimaryDNSName);
        var nextSteps = CertificateRequestDiagnostics.BuildNextSteps(
            row.Status,
            row.FailureReason,
            row.PrimaryDNSName,
            parent);

        // CsrSubmittedByAgent is set from whether the row references a CSR secret, not from the
        // resolver result.
        return new(
            row.Id,
            row.IdAgent,
            row.Agent.Name,
            row.PrimaryDNSName,
            sans,
            parent,
            row.Status,
            row.KeySource,
            row.KeyAlgorithm,
            row.IdCaProfile,
            row.IdManagedCertificate,
            row.IdCaProfileBackendUsed,
            row.IdCsrSecret.HasValue,
            csrSource,
            inspection,
            csrInspectError,
            row.CreatedAtUtc,
            row.CompletedAtUtc,
            row.FailureReason,
            nextSteps);
    }
}
