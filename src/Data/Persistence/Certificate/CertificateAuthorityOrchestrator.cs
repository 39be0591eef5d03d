/*
 * Issues a certificate by trying CA backends in order: the profile's backend rows sorted by
 * priority, or one synthetic default backend when there are none. For each backend, it looks up
 * the system CA kind in the catalogue and gets the matching provider from the registry. A backend
 * whose provider cannot meet the request's requirements is skipped. The first successful issuance
 * ends the search. Every skip or failure overwrites the last error, which becomes the result
 * message if no backend succeeds. Static helpers find the catalogue backend row again later and
 * parse stored SAN lists.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Tries an ordered list of CA profile backends until one issues a certificate.
/// </summary>
public sealed class CertificateAuthorityOrchestrator
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly ICertificateAuthorityProviderRegistry _providerRegistry;
    private readonly ILogger<CertificateAuthorityOrchestrator> _logger;

    public CertificateAuthorityOrchestrator(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICertificateAuthorityProviderRegistry providerRegistry,
        ILogger<CertificateAuthorityOrchestrator> logger)
    {
        _dbFactory = dbFactory;
        _providerRegistry = providerRegistry;
        _logger = logger;
    }

    /// <summary>Orchestrated issuance: native ACME today, pluggable backends from the catalogue.</summary>
    public async Task<OrchestrationResult> IssueAsync(
        Guid requestId,
        Guid? caProfileId,
        EffectiveTlsCertificate binding,
        string csrPem,
        string privateKeyPem,
        IReadOnlyList<string> subjectAlternativeNames,
        CancellationToken ct = default)
    {
        // The context is disposed when the method returns, and here it serves only the backend
        // lookup.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var backends = await ResolveBackendsAsync(db, caProfileId, ct).ConfigureAwait(false);
        // Requirements are built once and checked against each backend's capabilities inside the
        // loop.
        var requirements = IssuanceRequirementsBuilder.Build(
            binding.PrimaryDNSName,
            subjectAlternativeNames,
            csrPem,
            false,
            false);

        // Keeps only the latest reason: a capability skip followed by an issuance failure reports
        // the issuance failure.
        string? lastError = null;
        foreach (var backend in backends)
        {
            if (!SystemCaCatalog.TryGet(backend.SystemCaKind, out var def))
            {
                _logger.LogWarning("Skipping CA backend {BackendId}: unknown system CA kind {SystemCaKind}.",
                    backend.Id, backend.SystemCaKind);
                lastError = "The selected CA profile contains an unknown system CA backend.";
                continue;
            }

            // Get throws for an unregistered provider kind, which aborts the whole loop rather
            // than moving to the next backend.
            var provider = _providerRegistry.Get(def.ProviderKind);
            var capabilities = provider.ResolveCapabilities(backend);

            if (!provider.Supports(requirements, capabilities))
            {
                var reason = provider.DescribeUnsupported(requirements, capabilities)
                    ?? "The selected CA profile does not support this certificate request.";
                _logger.LogInformation(
                    "Skipping CA backend {BackendId} ({SystemCaKind}): {Reason}",
                    backend.Id, def.Kind, reason);
                lastError = reason;
                continue;
            }

            // Staging comes from the catalogue definition, not from the backend row.
            var issuance = new CaIssuanceRequest
            {
                RequestId = requestId,
                Binding = binding,
                CertbotConfig = new CertbotConfig(),
                CsrPem = csrPem,
                PrivateKeyPem = privateKeyPem,
                Staging = def.UseStaging
            };

            var result = await provider.IssueAsync(issuance, backend, null, ct).ConfigureAwait(false);
            if (result.Succeeded)
            {
                // The synthetic default has Guid.Empty, so a success through it reports no backend
                // id.
                return new OrchestrationResult
                {
                    Succeeded = true,
                    BackendIdUsed = backend.Id == Guid.Empty ? null : backend.Id
                };
            }

            lastError = result.ErrorMessage;
            _logger.LogWarning(
                "CA backend {BackendId} ({SystemCaKind}) failed for request {RequestId}: {Error}",
                backend.Id, def.Kind, requestId, lastError);
        }

        // The backend list is never empty, so lastError is normally set; the fallback text covers
        // a failed provider that returned a null ErrorMessage.
        return new OrchestrationResult
        {
            Succeeded = false,
            ErrorMessage = lastError ?? "All CA backends failed."
        };
    }

    private static async Task<List<CaProfileBackendEntity>> ResolveBackendsAsync(
        AlreLioDbContext db,
        Guid? caProfileId,
        CancellationToken ct)
    {
        List<CaProfileBackendEntity> ordered;
        if (caProfileId is not null)
        {
            ordered = await db.CaProfileBackends
                .AsNoTracking()
                .Where(b => b.IdCaProfile == caProfileId.Value)
                .OrderBy(b => b.Priority)
                .ToListAsync(ct)
                .ConfigureAwait(false);
        }
        else
        {
            ordered = [];
        }

        // Covers both a missing profile id and a profile with no rows, so the caller always gets
        // at least one backend.
        if (ordered.Count == 0)
        {
            ordered.Add(SyntheticDefaultBackend());
        }

        return ordered;
    }

    /// <summary>Default backend used when the profile has no catalogue CA backend rows.</summary>
    private static CaProfileBackendEntity SyntheticDefaultBackend() => new()
    {
        Id = Guid.Empty,
        SystemCaKind = "lets_encrypt_production"
    };

    /// <summary>
    /// Catalogue backend row for the request, or null for synthetic default / unknown backend.
    /// </summary>
    public static async Task<CaProfileBackendEntity?> TryResolveCatalogueBackendAsync(
        AlreLioDbContext db,
        Guid? caProfileId,
        Guid? idCaProfileBackendUsed,
        CancellationToken ct = default)
    {
        // A recorded backend id is used if it still names a non-deleted row; Guid.Empty, meaning
        // the synthetic default, goes straight to the profile fallback.
        if (idCaProfileBackendUsed is { } backendId && backendId != Guid.Empty)
        {
            var row = await db.CaProfileBackends.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == backendId && x.DeletedAt == null, ct)
                .ConfigureAwait(false);
            if (row is not null)
            {
                return row;
            }
        }

        if (caProfileId is null)
        {
            return null;
        }

        // Falls back to the profile's non-deleted row with the lowest Priority value, or null if
        // there is none.
        return await db.CaProfileBackends
            .AsNoTracking()
            .Where(b => b.IdCaProfile == caProfileId.Value && b.DeletedAt == null)
            .OrderBy(b => b.Priority)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    public static IReadOnlyList<string> ParseSubjectAlternativeNames(string json)
    {
        try
        {
            // Both a JSON null literal and malformed input yield an empty list, so callers never
            // receive null.
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// BackendIdUsed is null on failure or when the synthetic default issued; ErrorMessage is set
    /// only on failure.
    /// </summary>
    public sealed class OrchestrationResult
    {
        public bool Succeeded { get; init; }
        public Guid? BackendIdUsed { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
