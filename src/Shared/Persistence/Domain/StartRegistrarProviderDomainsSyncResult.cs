namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// Result returned by the admin registrar provider domains sync endpoint.
/// </summary>
/// <param name="ProviderId">Registrar provider primary key.</param>
/// <param name="TaskId">Queued registry task ID.</param>
public sealed record StartRegistrarProviderDomainsSyncResult(
    Guid ProviderId,
    Guid TaskId);

/// <summary>
/// Conflict raised when a provider already has an active sync task.
/// </summary>
public sealed class RegistrarProviderDomainsSyncConflictException(string message)
    : InvalidOperationException(message);

/// <summary>
/// Registry-side result for a provider-owned domains observation.
/// </summary>
/// <param name="CreatedCount">New observed domains.</param>
/// <param name="LinkedCount">Existing domains linked for this provider.</param>
/// <param name="RelinkedCount">Domains moved from another provider link.</param>
/// <param name="SkippedCount">Rows skipped because they were invalid.</param>
public sealed record RegistrarProviderDomainObservationResult(
    int CreatedCount,
    int LinkedCount,
    int RelinkedCount,
    int SkippedCount);
