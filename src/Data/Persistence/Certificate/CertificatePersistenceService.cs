/*
 * Stores and reads issued-certificate rows through Entity Framework Core, and removes their
 * storage files when rows are deleted. Each public method makes its own DbContext from the factory
 * and disposes it, so no context or tracked entity is shared between calls. Rows are soft-deleted
 * by setting DeletedAt, and most queries here keep only rows where DeletedAt is null. Agent names
 * are joined from agents including soft-deleted ones. Per-client views get rows from
 * AgentCertificateMaterialVisibility with the policy evaluator, group them by primary DNS name
 * ignoring case, and pick the newest row and the newest deployable row for each name.
 */
using System.Security.Cryptography.X509Certificates;
using ARSoft.Tools.Net;
using AlreLio.Acme;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class CertificatePersistenceService : ICertificatePersistenceService
{
    /// <summary>
    /// Each method creates a context from this factory and disposes it with await using, so
    /// entities returned by reads are detached from any live context.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    /// <summary>
    /// Read only during deletion, to find the storage root that holds certificate version
    /// directories.
    /// </summary>
    private readonly IAcmeStoragePaths storagePaths;
    /// <summary>
    /// Not used directly here; it is passed to AgentCertificateMaterialVisibility to decide which
    /// rows an agent may see.
    /// </summary>
    private readonly IPolicyEvaluator policyEvaluator;

    public CertificatePersistenceService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAcmeStoragePaths storagePaths,
        IPolicyEvaluator policyEvaluator)
    {
        this.dbFactory = dbFactory;
        this.storagePaths = storagePaths;
        this.policyEvaluator = policyEvaluator;
    }

    /// <summary>
    /// All four required fields are checked before a context is opened, so bad input throws
    /// ArgumentException without touching the database. ManagedCertificateId is copied without a
    /// check.
    /// </summary>
    public async Task<Guid> RecordIssuedAsync(RecordCertificateRequest request, CancellationToken ct = default)
    {
        if (request.RequestId == Guid.Empty)
        {
            throw new ArgumentException(
                "RequestId is required.",
                nameof(request));
        }

        if (request.AgentId == Guid.Empty)
        {
            throw new ArgumentException(
                "AgentId is required.",
                nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.PrimaryDNSName))
        {
            throw new ArgumentException(
                "PrimaryDNSName is required.",
                nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.StorageRelativePath))
        {
            throw new ArgumentException(
                "StorageRelativePath is required.",
                nameof(request));
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        // The Id is made here rather than by the database, so it can be returned once the save
        // succeeds. The storage path gets forward slashes and no leading or trailing slash: a
        // backslash-separated path with backslashes at both ends, such as one for directory abc
        // and version v1, becomes "abc/v1". Trim('/') removes only slashes, not spaces.
        var entity = new CertificateEntity
        {
            Id = Guid.NewGuid(),
            IdCertificateRequest = request.RequestId,
            IdAgent = request.AgentId,
            IdManagedCertificate = request.ManagedCertificateId,
            PrimaryDNSName = request.PrimaryDNSName.Trim(),
            KeySource = request.KeySource,
            KeyAlgorithm = request.KeyAlgorithm,
            CertificateThumbprintSha256 = request.CertificateThumbprintSha256,
            CsrPublicKeyThumbprintSha256 = request.CsrPublicKeyThumbprintSha256,
            IssuedSubjectJson = IssuedSubjectSerialization.Serialize(request.IssuedSubject),
            NotBeforeUtc = request.NotBeforeUtc,
            NotAfterUtc = request.NotAfterUtc,
            StorageRelativePath = request.StorageRelativePath.Replace('\\', '/').Trim('/'),
            CreatedAtUtc = DateTime.UtcNow,
            OperationalStatusKind = CertificateOperationalStatusKind.Active
        };

        db.Certificates.Add(entity);
        // The Id is returned only after this save completes; if the save throws, the caller gets
        // no Id.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        return entity.Id;
    }

    /// <summary>
    /// An empty Guid returns null before any context is created. The result is read with
    /// AsNoTracking, so changing it saves nothing.
    /// </summary>
    public async Task<CertificateEntity?> FindByIdAsync(Guid certificateId, CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            return null;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        return await db.Certificates
            .AsNoTracking()
            .FirstOrDefaultAsync(
                m => m.Id == certificateId && m.DeletedAt == null,
                ct)
            .ConfigureAwait(false);
    }

    public async Task<CertificateSummaryItem?> FindSummaryByIdAsync(
        Guid certificateId,
        CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            return null;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        // This is an inner join, so a certificate whose IdAgent matches no agent row at all gives
        // null. Soft-deleted agents still match because AgentsIncludingDeleted ignores query
        // filters.
        var row = await db.Certificates
            .AsNoTracking()
            .Where(m => m.Id == certificateId && m.DeletedAt == null)
            .Join(
                AgentsIncludingDeleted(db),
                m => m.IdAgent,
                a => a.Id,
                (m, a) => new { Material = m, a.Name })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return row is null ? null : ToListItem(row.Material, row.Name);
    }

    /// <summary>
    /// There is no empty-Guid shortcut here, unlike FindByIdAsync, so Guid.Empty still runs a
    /// query.
    /// </summary>
    public async Task<CertificateEntity?> FindByRequestIdAsync(
        Guid requestId,
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        return await db.Certificates
            .AsNoTracking()
            .FirstOrDefaultAsync(
                m => m.IdCertificateRequest == requestId && m.DeletedAt == null,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to FindLatestDeployableForClientAsync, so "active" here means the newest row that
    /// is not revoked or pending revocation for that client, not a check for the Active status.
    /// </summary>
    public Task<CertificateEntity?> FindLatestActiveForClientAsync(
        Guid clientId,
        string primaryDNSName,
        CancellationToken ct = default)
        => FindLatestDeployableForClientAsync(clientId, primaryDNSName, ct);

    /// <summary>
    /// Builds every slice visible to the client, then picks one by trimmed name ignoring case. The
    /// result is null for a blank name, for a name with no visible rows, or when every row for that
    /// name is revoked or pending revocation.
    /// </summary>
    public async Task<CertificateEntity?> FindLatestDeployableForClientAsync(
        Guid clientId,
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return null;
        }

        var slices = await ListClientManifestMaterialSlicesForClientAsync(clientId, ct).ConfigureAwait(false);
        var slice = slices.FirstOrDefault(s =>
            string.Equals(s.PrimaryDNSName, primaryDNSName.Trim(), StringComparison.OrdinalIgnoreCase));

        return slice?.DeployableCertificate;
    }

    /// <summary>
    /// Checks both arguments, then passes the decision to AgentCertificateMaterialVisibility on a
    /// fresh context.
    /// </summary>
    public async Task<bool> AgentMayAccessMaterialAsync(
        Guid agentId,
        CertificateEntity material,
        CancellationToken ct = default)
    {
        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("agentId is required.", nameof(agentId));
        }

        ArgumentNullException.ThrowIfNull(material);

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        return await AgentCertificateMaterialVisibility
            .AgentMayAccessMaterialAsync(db, agentId, material, policyEvaluator, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// For each primary DNS name, "lifecycle" is the newest row and "deployable" is the newest row
    /// that is not revoked or pending revocation. Example: rows for one name with NotAfter in June
    /// (revoked) and in May (active) order as [June, May], so lifecycle is June, deployable is May,
    /// and the CA state is read for June.
    /// </summary>
    public async Task<IReadOnlyList<ClientCertificateManifestSlice>> ListClientManifestMaterialSlicesForClientAsync(
        Guid clientId,
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        var rows = await AgentCertificateMaterialVisibility
            .ListMaterialRowsForAgentAsync(db, clientId, policyEvaluator, ct)
            .ConfigureAwait(false);

        // Returning early skips the CA state query when there are no ids to look up.
        if (rows.Count == 0)
        {
            return Array.Empty<ClientCertificateManifestSlice>();
        }

        var certificateIds = rows.Select(m => m.Id).ToList();
        // ToDictionaryAsync throws if two CA state rows share a certificate id, so this expects at
        // most one state row per certificate.
        var casByMaterialId = await db.CertificateCaStates
            .AsNoTracking()
            .Where(s => certificateIds.Contains(s.IdCertificate))
            .ToDictionaryAsync(s => s.IdCertificate, s => s.StatusKind, ct)
            .ConfigureAwait(false);

        var slices = new List<ClientCertificateManifestSlice>();
        // Grouping ignores case, so names that differ only in letter case form one slice, and the
        // group key is the spelling of the first row met.
        foreach (var group in rows.GroupBy(m => m.PrimaryDNSName, StringComparer.OrdinalIgnoreCase))
        {
            var ordered = OrderNewestFirst(group).ToList();
            // Index 0 is always there because GroupBy never makes an empty group.
            var lifecycle = ordered[0];
            // Null when every row in the group is revoked or pending revocation; the slice is
            // still added with its lifecycle row.
            var deployable = ordered.FirstOrDefault(IsDeployable);
            // When the lifecycle row has no CA state, TryGetValue leaves casStatusKind at the
            // default value of its type.
            casByMaterialId.TryGetValue(lifecycle.Id, out var casStatusKind);
            slices.Add(new ClientCertificateManifestSlice(
                group.Key,
                deployable,
                lifecycle,
                casStatusKind));
        }

        return slices;
    }

    /// <summary>
    /// Names whose rows are all revoked or pending revocation are dropped; the Where and Cast pair
    /// removes nulls and narrows the element type.
    /// </summary>
    public async Task<IReadOnlyList<CertificateEntity>> ListLatestPerPrimaryDNSNameForClientAsync(
        Guid clientId,
        CancellationToken ct = default)
    {
        var slices = await ListClientManifestMaterialSlicesForClientAsync(clientId, ct).ConfigureAwait(false);
        return slices
            .Select(s => s.DeployableCertificate)
            .Where(m => m is not null)
            .Cast<CertificateEntity>()
            .ToList();
    }

    /// <summary>
    /// Lowering both sides makes the name match ignore case inside the query. Rows come back newest
    /// created first, with the agent name joined in, including agents that are soft-deleted.
    /// </summary>
    public async Task<IReadOnlyList<CertificateSummaryItem>> ListByPrimaryDNSNameAsync(
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return Array.Empty<CertificateSummaryItem>();
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        var rows = await db.Certificates
            .AsNoTracking()
            .Where(m =>
                m.PrimaryDNSName.ToLower() == primaryDNSName.Trim().ToLower() &&
                m.DeletedAt == null)
            .OrderByDescending(m => m.CreatedAtUtc)
            .Join(
                AgentsIncludingDeleted(db),
                m => m.IdAgent,
                c => c.Id,
                (m, c) => new { Material = m, c.Name })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows
            .Select(r => ToListItem(r.Material, r.Name))
            .ToList();
    }

    /// <summary>
    /// Picks the newest created row that is not soft-deleted for the name, without looking at
    /// OperationalStatusKind.
    /// </summary>
    public async Task<CertificateEntity?> FindLatestActiveByPrimaryDNSNameAsync(
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return null;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        return await db.Certificates
            .AsNoTracking()
            .Where(m =>
                m.PrimaryDNSName.ToLower() == primaryDNSName.Trim().ToLower() &&
                m.DeletedAt == null)
            .OrderByDescending(m => m.CreatedAtUtc)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Orders like OrderNewestFirst, latest NotAfterUtc and then latest CreatedAtUtc, loads every
    /// matching row, and applies the revocation filter to the loaded list.
    /// </summary>
    public async Task<CertificateEntity?> FindLatestDeployableByPrimaryDNSNameAsync(
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return null;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        var materials = await db.Certificates
            .AsNoTracking()
            .Where(m =>
                m.PrimaryDNSName.ToLower() == primaryDNSName.Trim().ToLower() &&
                m.DeletedAt == null)
            .OrderByDescending(m => m.NotAfterUtc)
            .ThenByDescending(m => m.CreatedAtUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return materials.FirstOrDefault(m => !m.OperationalStatusKind.IsRevokedOrPendingRevocation());
    }

    /// <summary>
    /// "Active" here means not soft-deleted; rows are sorted by name and, within a name, newest
    /// created first.
    /// </summary>
    public async Task<IReadOnlyList<CertificateSummaryItem>> ListAllActiveAsync(
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        var rows = await db.Certificates
            .AsNoTracking()
            .Where(m => m.DeletedAt == null)
            .OrderBy(m => m.PrimaryDNSName)
            .ThenByDescending(m => m.CreatedAtUtc)
            .Join(
                AgentsIncludingDeleted(db),
                m => m.IdAgent,
                c => c.Id,
                (m, c) => new { Material = m, c.Name })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows
            .Select(r => ToListItem(r.Material, r.Name))
            .ToList();
    }

    /// <summary>
    /// Throws only when no row with this id exists at all, including soft-deleted ones. Deleting an
    /// id that is already soft-deleted succeeds quietly, and Guid.Empty is filtered out and so
    /// throws.
    /// </summary>
    public async Task SoftDeleteAsync(Guid certificateId, CancellationToken ct = default)
    {
        var affected = await SoftDeleteManyAsync(new[] { certificateId }, ct).ConfigureAwait(false);
        if (affected == 0)
        {
            throw new InvalidOperationException(
                "Certificate was not found.");
        }
    }

    /// <summary>
    /// Ignores null, empty lists and Guid.Empty, and removes duplicate ids. The count returned is
    /// the rows found, not the rows newly stamped. Example: [A, A, Empty, B] with A live and B
    /// already deleted gives ids [A, B], stamps only A, and returns 2.
    /// </summary>
    public async Task<int> SoftDeleteManyAsync(
        IReadOnlyList<Guid> certificateIds,
        CancellationToken ct = default)
    {
        if (certificateIds is null || certificateIds.Count == 0)
        {
            return 0;
        }

        var ids = certificateIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return 0;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        // Query filters are ignored so already-deleted rows are found too; they keep their
        // original DeletedAt.
        var rows = await db.Certificates
            .IgnoreQueryFilters()
            .Where(m => ids.Contains(m.Id))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (rows.Count == 0)
        {
            return 0;
        }

        var utcNow = DateTime.UtcNow;
        var storageRoot = storagePaths.GetResolvedStoragePath();
        var affected = 0;
        foreach (var row in rows)
        {
            if (!row.DeletedAt.HasValue)
            {
                row.DeletedAt = utcNow;
                affected++;
            }

            // Directory cleanup is attempted for every found row, including rows that were already
            // deleted.
            CertificateStorageCleanup.TryDeleteVersionDirectory(storageRoot, row.StorageRelativePath);
        }

        // The catalogue check runs after the save because its AnyAsync queries the database, which
        // must already see the new DeletedAt values to find that no live row is left.
        if (affected > 0)
        {
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await RemoveOrphanedCatalogueWhenNoActiveMaterialAsync(
                    db,
                    rows.Select(r => r.PrimaryDNSName),
                    utcNow,
                    ct)
                .ConfigureAwait(false);
        }

        return rows.Count;
    }

    /// <summary>
    /// This query is tracked, so setting DeletedAt on the loaded rows is what the later save
    /// writes. Unlike SoftDeleteManyAsync, it does not touch the managed catalogue entry.
    /// </summary>
    public async Task<int> SoftDeleteAllActiveByPrimaryDNSNameAsync(
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return 0;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        var rows = await db.Certificates
            .Where(m =>
                m.PrimaryDNSName.ToLower() == primaryDNSName.Trim().ToLower() &&
                m.DeletedAt == null)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (rows.Count == 0)
        {
            return 0;
        }

        var utcNow = DateTime.UtcNow;
        var storageRoot = storagePaths.GetResolvedStoragePath();
        foreach (var row in rows)
        {
            row.DeletedAt = utcNow;
            CertificateStorageCleanup.TryDeleteVersionDirectory(storageRoot, row.StorageRelativePath);
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // After the per-version directories, storage for the whole name is removed once the rows
        // are saved.
        CertificateStorageCleanup.TryDeleteAllForPrimaryDNSName(storageRoot, primaryDNSName);

        return rows.Count;
    }

    /// <summary>
    /// A blank name is reported as not decommissioned without opening a context.
    /// </summary>
    public async Task<bool> IsCatalogueDecommissionedAsync(
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return false;
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        return await CatalogueDecommissionQuery
            .IsDecommissionedAsync(db, primaryDNSName, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A blank name returns 0 before failureReason is checked; for any other name, a blank reason
    /// throws.
    /// </summary>
    public async Task<int> FailOpenIssueRequestsForPrimaryDNSNameAsync(
        string primaryDNSName,
        string failureReason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return 0;
        }

        if (string.IsNullOrWhiteSpace(failureReason))
        {
            throw new ArgumentException("failureReason is required.", nameof(failureReason));
        }

        await using AlreLioDbContext db = await dbFactory
            .CreateDbContextAsync(ct)
            .ConfigureAwait(false);

        // Matching is case-insensitive on a trimmed name. Only Pending requests are failed;
        // requests in any other state are left unchanged.
        var normalized = primaryDNSName.Trim().ToLowerInvariant();
        var utcNow = DateTime.UtcNow;
        var rows = await db.CertificateRequests
            .Where(r =>
                r.PrimaryDNSName.ToLower() == normalized &&
                r.Status == CertificateRequestStatusKind.Pending)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Every matched request gets the same reason and the same completion time.
        foreach (var row in rows)
        {
            row.Status = CertificateRequestStatusKind.Failed;
            row.FailureReason = failureReason;
            row.CompletedAtUtc = utcNow;
        }

        // The save is skipped when nothing matched.
        if (rows.Count > 0)
        {
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        return rows.Count;
    }

    /// <summary>
    /// Runs on the caller's context after its save. Names are de-duplicated ignoring case. For each
    /// name with no live certificate row left, the name's storage is removed and its live catalogue
    /// entry is soft-deleted with the caller's timestamp. One save at the end writes all catalogue
    /// changes.
    /// </summary>
    private async Task RemoveOrphanedCatalogueWhenNoActiveMaterialAsync(
        AlreLioDbContext db,
        IEnumerable<string> primaryDNSNames,
        DateTime utcNow,
        CancellationToken ct)
    {
        var storageRoot = storagePaths.GetResolvedStoragePath();
        foreach (var primaryDNSName in primaryDNSNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var normalized = primaryDNSName.Trim();
            var hasActiveMaterial = await db.Certificates
                .AnyAsync(
                    m => m.PrimaryDNSName.ToLower() == normalized.ToLower() && m.DeletedAt == null,
                    ct)
                .ConfigureAwait(false);
            // A name that still has a live row keeps both its storage and its catalogue entry.
            if (hasActiveMaterial)
            {
                continue;
            }

            CertificateStorageCleanup.TryDeleteAllForPrimaryDNSName(storageRoot, normalized);

            var catalogue = await db.ManagedCertificates
                .FirstOrDefaultAsync(
                    c => c.PrimaryDNSName.ToLower() == normalized.ToLower() && c.DeletedAt == null,
                    ct)
                .ConfigureAwait(false);
            if (catalogue is not null)
            {
                catalogue.DeletedAt = utcNow;
            }
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Query filters are ignored so soft-deleted agents still join, and certificates are not
    /// dropped from lists when their agent is deleted.
    /// </summary>
    private static IQueryable<AgentEntity> AgentsIncludingDeleted(AlreLioDbContext db)
        => db.Agents
            .IgnoreQueryFilters()
            .AsNoTracking();

    /// <summary>
    /// The clientName argument fills AgentName; the subject is turned back from its stored JSON
    /// form.
    /// </summary>
    private static CertificateSummaryItem ToListItem(CertificateEntity row, string clientName)
    {
        return new CertificateSummaryItem
        {
            Id = row.Id,
            RequestId = row.IdCertificateRequest,
            AgentId = row.IdAgent,
            AgentName = clientName,
            PrimaryDNSName = row.PrimaryDNSName,
            KeySource = row.KeySource,
            KeyAlgorithm = row.KeyAlgorithm,
            NotBeforeUtc = row.NotBeforeUtc,
            NotAfterUtc = row.NotAfterUtc,
            CreatedAtUtc = row.CreatedAtUtc,
            CertificateThumbprintSha256 = row.CertificateThumbprintSha256,
            CsrPublicKeyThumbprintSha256 = row.CsrPublicKeyThumbprintSha256,
            IssuedSubject = IssuedSubjectSerialization.Deserialize(row.IssuedSubjectJson),
            OperationalStatusKind = row.OperationalStatusKind,
            IdSuccessorCertificate = row.IdSuccessorCertificate,
            SuccessorKind = row.SuccessorKind,
            IdPredecessorCertificate = row.IdPredecessorCertificate,
            IdPendingReplacementRequest = row.IdPendingReplacementRequest,
            ScheduledRevokeAtUtc = row.ScheduledRevokeAtUtc,
            RekeyStartedAtUtc = row.RekeyStartedAtUtc,
            StorageRelativePath = row.StorageRelativePath
        };
    }

    /// <summary>
    /// Gives uppercase hex with no separators; for example the bytes 0xAB, 0x01 give "AB01".
    /// </summary>
    internal static string FormatThumbprintSha256(byte[] hash)
        => Convert.ToHexString(hash);

    /// <summary>
    /// Returns null both when the full-chain file is missing and when reading or parsing it throws,
    /// so callers cannot tell the two apart.
    /// </summary>
    internal static CertificateMaterialMetadata? ReadMetadataFromStorage(
        string storageRoot,
        string storageRelativePath)
    {
        var fullChainPath = CertificateStoragePaths.FullChainPath(storageRoot, storageRelativePath);
        if (!File.Exists(fullChainPath))
        {
            return null;
        }

        try
        {
            var pem = File.ReadAllText(fullChainPath);
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pem.AsSpan());
            // The result of TryInspectFromSubjectName is ignored, and whatever subject it sets is
            // used either way.
            CsrSubjectInspector.TryInspectFromSubjectName(
                certificate.SubjectName.Name,
                out var subject);

            var thumbprint = FormatThumbprintSha256(
                certificate.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256));

            // X509Certificate2 gives NotBefore and NotAfter in local time, so both are turned into
            // UTC to match the stored fields.
            return new CertificateMaterialMetadata(
                certificate.NotBefore.ToUniversalTime(),
                certificate.NotAfter.ToUniversalTime(),
                thumbprint,
                subject);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A row is deployable unless it is revoked or pending revocation; soft deletion is not checked
    /// here.
    /// </summary>
    internal static bool IsDeployable(CertificateEntity material)
        => !material.OperationalStatusKind.IsRevokedOrPendingRevocation();

    /// <summary>
    /// Later NotAfterUtc ranks first, and CreatedAtUtc breaks ties, so a renewal that expires later
    /// wins over an older row made more recently.
    /// </summary>
    internal static IEnumerable<CertificateEntity> OrderNewestFirst(IEnumerable<CertificateEntity> materials)
        => materials
            .OrderByDescending(m => m.NotAfterUtc)
            .ThenByDescending(m => m.CreatedAtUtc);

    /// <summary>
    /// Values read back from a stored full-chain file: the validity window in UTC, the SHA-256 hex
    /// thumbprint and the parsed subject.
    /// </summary>
    internal sealed record CertificateMaterialMetadata(
        DateTime NotBeforeUtc,
        DateTime NotAfterUtc,
        string CertificateThumbprintSha256,
        CsrSubjectFields Subject);
}
