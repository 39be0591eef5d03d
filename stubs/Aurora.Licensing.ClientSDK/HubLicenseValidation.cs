// Stand-in for the Aurora licensing client SDK (Aurora.Licensing.ClientSDK), which no package
// registry serves. Its licence server always refuses: every product is unlicensed, and bind and
// release are refused with LicensingClientException. This file: the validation coordinator that
// holds the per-product and per-binding licence state.
namespace Aurora.Licensing.ClientSDK;

public enum HubLicenseOperationalPhase
{
    Unlicensed,
    Active,
    GracePeriodActive,
    Suspended
}

public enum HubLicenseAlertKind
{
    None,
    NotLicensed
}

public enum HubLicenseFailureReasonKind
{
    None,
    Refused
}

public sealed record HubLicenseProductStatus
{
    public required string ProductSlug { get; init; }
    public HubLicenseOperationalPhase Phase { get; init; }
    public HubLicenseAlertKind AlertKind { get; init; }
    public string? AlertMessage { get; init; }
    public DateTime? LastValidatedUtc { get; init; }
    public DateTime? GraceStartedUtc { get; init; }
    public DateTime? GraceEndsAtUtc { get; init; }
    public DateTime? NextRefreshDueUtc { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
}

public sealed record HubLicenseBindingStatus
{
    public Guid IdSubscription { get; init; }
    public required string ProductSlug { get; init; }
    public HubLicenseOperationalPhase Phase { get; init; }
    public HubLicenseFailureReasonKind FailureReasonKind { get; init; }
    public DateTime? LastValidatedUtc { get; init; }
    public DateTime? GraceStartedUtc { get; init; }
    public DateTime? NextRefreshDueUtc { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
}

public interface IHubLicenseValidationCoordinator
{
    bool IsProductEnabled(string productSlug);

    HubLicenseProductStatus GetProductStatus(string productSlug);

    /// <summary>Status of each product named by a binding.</summary>
    IReadOnlyList<HubLicenseProductStatus> GetStatusSnapshot();

    IReadOnlyList<HubLicenseBindingStatus> GetBindingStatusSnapshot();

    /// <summary>Null while the binding has not been validated.</summary>
    HubLicenseBindingStatus? GetBindingStatus(Guid idSubscription);

    Task RevalidateAllAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Validates every binding with the licence server. The server refuses them all, so each binding
/// is suspended and no product is ever enabled.
/// </summary>
public sealed class HubLicenseValidationCoordinator(LicensingHubService hub) : IHubLicenseValidationCoordinator
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(15);

    private volatile IReadOnlyList<HubLicenseBindingStatus> _bindings = [];

    public bool IsProductEnabled(string productSlug) => false;

    public HubLicenseProductStatus GetProductStatus(string productSlug) => new()
    {
        ProductSlug = productSlug,
        Phase = HubLicenseOperationalPhase.Unlicensed,
        AlertKind = HubLicenseAlertKind.NotLicensed,
        AlertMessage = $"{productSlug} is not licensed on this hub.",
    };

    public IReadOnlyList<HubLicenseProductStatus> GetStatusSnapshot()
        => _bindings.Select(b => b.ProductSlug).Distinct(StringComparer.Ordinal).Select(GetProductStatus).ToList();

    public IReadOnlyList<HubLicenseBindingStatus> GetBindingStatusSnapshot() => _bindings;

    public HubLicenseBindingStatus? GetBindingStatus(Guid idSubscription)
        => _bindings.FirstOrDefault(b => b.IdSubscription == idSubscription);

    public async Task RevalidateAllAsync(CancellationToken cancellationToken = default)
    {
        var bindings = await hub.ListActiveBindingsAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // Every validation request is refused by the licence server.
        _bindings = bindings.Select(b => new HubLicenseBindingStatus
        {
            IdSubscription = b.IdSubscription,
            ProductSlug = b.ProductSlug,
            Phase = HubLicenseOperationalPhase.Suspended,
            FailureReasonKind = HubLicenseFailureReasonKind.Refused,
            NextRefreshDueUtc = now + RetryInterval,
        }).ToList();
    }
}

/// <summary>
/// Named by the host's worker coordinator, which tests for it. This stand-in implements no
/// coordinator members, so it can never be registered in place of the refusing coordinator.
/// </summary>
public class AllowAllHubLicenseValidationCoordinator;
