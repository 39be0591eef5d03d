/*
 * Declares the certificate catalogue operations: recording issued certificates, looking them up by
 * id, issue request or primary DNS name, and deciding whether a client or agent may use stored
 * material. It also declares listing, soft deletion, checking whether a catalogue entry is
 * decommissioned, and failing open issue requests for a name. Every member is asynchronous and
 * takes an optional cancellation token. Single-item lookups return a nullable result when nothing
 * matches.
 */
using ARSoft.Tools.Net;
using AlreLio.Acme;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Implemented by <see cref="CertificatePersistenceService" />.</summary>
public interface ICertificatePersistenceService
{
    Task<Guid> RecordIssuedAsync(RecordCertificateRequest request, CancellationToken ct = default);
    Task<CertificateEntity?> FindByIdAsync(Guid certificateId, CancellationToken ct = default);
    Task<CertificateSummaryItem?> FindSummaryByIdAsync(Guid certificateId, CancellationToken ct = default);
    Task<CertificateEntity?> FindByRequestIdAsync(Guid requestId, CancellationToken ct = default);
    Task<CertificateEntity?> FindLatestDeployableForClientAsync(Guid clientId, string primaryDNSName, CancellationToken ct = default);
    Task<bool> AgentMayAccessMaterialAsync(Guid agentId, CertificateEntity material, CancellationToken ct = default);
    Task<IReadOnlyList<ClientCertificateManifestSlice>> ListClientManifestMaterialSlicesForClientAsync(Guid clientId, CancellationToken ct = default);
    Task<IReadOnlyList<CertificateEntity>> ListLatestPerPrimaryDNSNameForClientAsync(Guid clientId, CancellationToken ct = default);
    Task<IReadOnlyList<CertificateSummaryItem>> ListByPrimaryDNSNameAsync(string primaryDNSName, CancellationToken ct = default);
    /// <summary>
    /// The automatic renewal pass calls this for each binding and skips the binding when the result
    /// is null.
    /// </summary>
    Task<CertificateEntity?> FindLatestActiveByPrimaryDNSNameAsync(string primaryDNSName, CancellationToken ct = default);
    Task<CertificateEntity?> FindLatestDeployableByPrimaryDNSNameAsync(string primaryDNSName, CancellationToken ct = default);
    Task<IReadOnlyList<CertificateSummaryItem>> ListAllActiveAsync(CancellationToken ct = default);
    Task SoftDeleteAsync(Guid certificateId, CancellationToken ct = default);
    Task<int> SoftDeleteManyAsync(IReadOnlyList<Guid> certificateIds, CancellationToken ct = default);
    Task<int> SoftDeleteAllActiveByPrimaryDNSNameAsync(string primaryDNSName, CancellationToken ct = default);
    Task<bool> IsCatalogueDecommissionedAsync(string primaryDNSName, CancellationToken ct = default);
    /// <summary>
    /// Takes the failure reason text to record on the open issue requests for the given primary DNS
    /// name.
    /// </summary>
    Task<int> FailOpenIssueRequestsForPrimaryDNSNameAsync(string primaryDNSName, string failureReason, CancellationToken ct = default);
}
