using Aurora.Licensing.ClientSDK;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Licensing;

namespace AlreLio.Persistence;

/// <summary>
/// Licence gates of the management endpoints and licensed workers: a product is licensed only
/// while the hub licence coordinator has it enabled.
/// </summary>
public sealed class AlreLioLicenseChecker(IHubLicenseValidationCoordinator coordinator) : IAlreLioLicenseChecker
{
    public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(coordinator.IsProductEnabled(AlreLioProductSlugs.AlreLioDns));

    public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(coordinator.IsProductEnabled(AlreLioProductSlugs.AlreLioCertificate));

    public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(coordinator.IsProductEnabled(AlreLioProductSlugs.AlreLioAtlas));
}
