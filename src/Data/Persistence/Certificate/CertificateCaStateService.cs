/*
 * Persists one cached CA status row per certificate, and each call opens its own short-lived
 * context. Reads return models mapped from untracked rows, and empty ids return null, false or an
 * empty list without touching the database. Upsert creates the row on its first write and
 * otherwise overwrites it, except that a row once marked revoked keeps its status, revocation time
 * and reason.
 */
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Reads and upserts cached CA status rows in <c>CertificateCaStates</c>.
/// </summary>
public sealed class CertificateCaStateService : ICertificateCaStateService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public CertificateCaStateService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<CertificateCaState?> FindByCertificateIdAsync(Guid certificateId, CancellationToken ct = default)
    {
        // An empty id returns null without running a query.
        if (certificateId == Guid.Empty)
        {
            return null;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Looks the row up by certificate id and returns the first match.
        CertificateCaStateEntity? row = await db.CertificateCaStates
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdCertificate == certificateId, ct)
            .ConfigureAwait(false);

        return row is null ? null : ToModel(row);
    }

    public async Task<IReadOnlyList<CertificateCaState>> ListByCertificateIdsAsync(
        IReadOnlyList<Guid> certificateIds,
        CancellationToken ct = default)
    {
        if (certificateIds == null || certificateIds.Count == 0)
        {
            return Array.Empty<CertificateCaState>();
        }

        // Empty ids are dropped and duplicates removed before querying; if none remain, no query
        // runs.
        var ids = certificateIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return Array.Empty<CertificateCaState>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        List<CertificateCaStateEntity> rows = await db.CertificateCaStates
            .AsNoTracking()
            .Where(x => ids.Contains(x.IdCertificate))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Result order follows the database, not the input, and certificates without a row are
        // simply absent.
        return rows.Select(ToModel).ToList();
    }

    public async Task<CertificateCaState> UpsertAsync(
        UpsertCertificateCaStateRequest request,
        CancellationToken ct = default)
    {
        // Throws ArgumentException naming request when the certificate id, provider kind or status
        // kind is missing.
        if (request.CertificateId == Guid.Empty)
        {
            throw new ArgumentException("CertificateId is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ProviderKind))
        {
            throw new ArgumentException("ProviderKind is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.StatusKind))
        {
            throw new ArgumentException("StatusKind is required.", nameof(request));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Tracked query, so that changes made to the loaded row are saved below.
        CertificateCaStateEntity? existing = await db.CertificateCaStates
            .FirstOrDefaultAsync(x => x.IdCertificate == request.CertificateId, ct)
            .ConfigureAwait(false);

        DateTime nowUtc = DateTime.UtcNow;

        if (existing is null)
        {
            // A new row gets its id and CreatedAtUtc once; later upserts never change them.
            existing = new CertificateCaStateEntity()
            {
                Id = Guid.NewGuid(),
                IdCertificate = request.CertificateId,
                CreatedAtUtc = nowUtc,
            };
            db.CertificateCaStates.Add(existing);
        }

        // A new row has no status yet, so wasRevoked is false and the request is applied as it is.
        bool wasRevoked = string.Equals(
            existing.StatusKind,
            "revoked",
            StringComparison.Ordinal);

        bool willBeRevoked = string.Equals(
            request.StatusKind,
            "revoked",
            StringComparison.Ordinal);

        existing.IdCaProfileBackend = request.IdCaProfileBackend;
        existing.ProviderKind = request.ProviderKind.Trim();
        // Revocation is sticky: if the row was "revoked" and the request is not, status,
        // RevokedAtUtc and RevocationReason keep their old values while backend, provider, check
        // times, error and next check still update. For example, a failed refresh sending
        // "unknown" leaves a revoked row revoked but records its error.
        existing.StatusKind = wasRevoked && !willBeRevoked ? existing.StatusKind : request.StatusKind.Trim();
        existing.RevokedAtUtc = wasRevoked && !willBeRevoked ? existing.RevokedAtUtc : request.RevokedAtUtc;
        existing.RevocationReason = wasRevoked && !willBeRevoked ? existing.RevocationReason : request.RevocationReason;
        existing.LastCheckedAtUtc = request.LastCheckedAtUtc;
        existing.LastCheckError = request.LastCheckError;
        existing.NextCheckAtUtc = request.NextCheckAtUtc;

        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Returns the entity as it was saved.
        return ToModel(existing);
    }

    public async Task<bool> IsCertificateRevokedAtCaAsync(Guid certificateId, CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            return false;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Reads only the status column; no row yields null, which compares unequal and so returns
        // false.
        string? statusKind = await db.CertificateCaStates
            .AsNoTracking()
            .Where(s => s.IdCertificate == certificateId)
            .Select(s => s.StatusKind)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return string.Equals(
            statusKind,
            CaCertificateStatusKind.Revoked.ToStorageValue(),
            StringComparison.Ordinal);
    }

    private static CertificateCaState ToModel(CertificateCaStateEntity row)
    {
        return new CertificateCaState(
            row.Id,
            row.IdCertificate,
            row.IdCaProfileBackend,
            row.ProviderKind,
            row.StatusKind,
            row.RevokedAtUtc,
            row.RevocationReason,
            row.LastCheckedAtUtc,
            row.LastCheckError,
            row.NextCheckAtUtc,
            row.CreatedAtUtc);
    }
}
