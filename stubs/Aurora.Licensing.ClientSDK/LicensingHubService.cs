// Stand-in for the Aurora licensing client SDK (Aurora.Licensing.ClientSDK), which no package
// registry serves. Its licence server always refuses: every product is unlicensed, and bind and
// release are refused with LicensingClientException. This file: the hub's bindings (kept by the
// host through ILicensingHubBindingRepository) and the calls to the licence server.
namespace Aurora.Licensing.ClientSDK;

/// <summary>Host-side store of the hub's install id.</summary>
public interface IInstallIdentityStore
{
    Task<Guid> GetOrCreateInstallIdAsync(CancellationToken cancellationToken = default);
}

/// <summary>Host-side store of the hub's subscription bindings.</summary>
public interface ILicensingHubBindingRepository
{
    Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default);

    Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default);

    Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default);

    Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default);
}

/// <summary>One subscription bound to this hub.</summary>
public sealed class HubBindingState
{
    public Guid Id { get; init; }
    public Guid IdSubscription { get; init; }
    public string ProductSlug { get; init; } = string.Empty;
    public string HubInstanceId { get; init; } = string.Empty;
    public string LicenseAttachToken { get; init; } = string.Empty;
    public string HubCredential { get; init; } = string.Empty;
    public LicenseAssertionDto LicenseAssertion { get; init; } = new();
    public DateTime BoundAtUtc { get; init; }
}

/// <summary>Bind answer of the licence server, to be confirmed by <see cref="LicensingHubService.CompleteBindingAsync"/>.</summary>
public sealed class BindLicenseResponse
{
    public Guid IdSubscription { get; set; }
    public string? HubInstanceId { get; set; }
    public string? LicenseAttachToken { get; set; }
    public string? HubCredential { get; set; }
    public LicenseAssertionDto? LicenseAssertion { get; set; }
}

/// <summary>A refused or failed licensing call; StatusCode is the HTTP status of the answer.</summary>
public sealed class LicensingClientException(string message, int statusCode) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

/// <summary>Hub bindings: read locally, bound and released through the licence server.</summary>
public sealed class LicensingHubService(ILicensingHubBindingRepository repository)
{
    public Task<IReadOnlyList<HubBindingState>> ListActiveBindingsAsync(CancellationToken cancellationToken = default)
        => repository.ListActiveAsync(cancellationToken);

    /// <summary>The licence server refuses every bind, so nothing is stored.</summary>
    public Task<HubBindingState> CompleteBindingAsync(BindLicenseResponse response, CancellationToken cancellationToken = default)
        => throw LicenceServer.Refusal("the binding");

    /// <summary>An unknown binding gives 404; the licence server refuses every release.</summary>
    public async Task ReleaseBindingAsync(Guid idSubscription, CancellationToken cancellationToken = default)
    {
        _ = await FindOrThrowAsync(idSubscription, cancellationToken).ConfigureAwait(false);
        throw LicenceServer.Refusal("the release");
    }

    /// <summary>Removes the local binding only; the licence server is not called.</summary>
    public async Task RemoveLocalBindingAsync(Guid idSubscription, CancellationToken cancellationToken = default)
    {
        _ = await FindOrThrowAsync(idSubscription, cancellationToken).ConfigureAwait(false);
        await repository.SoftDeleteAsync(idSubscription, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HubBindingState> FindOrThrowAsync(Guid idSubscription, CancellationToken cancellationToken)
        => await repository.FindActiveBySubscriptionAsync(idSubscription, cancellationToken).ConfigureAwait(false)
           ?? throw new LicensingClientException("No active binding for this subscription.", 404);
}

/// <summary>The licence server of this stand-in: it refuses every request.</summary>
internal static class LicenceServer
{
    public static LicensingClientException Refusal(string what)
        => new($"The licensing server refused {what}.", 403);
}
