/*
 * Declares one synchronous, cancellable health-check run that returns nothing.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasGeoReferenceHealthService
{
    void RunHealthCheck(CancellationToken cancellationToken = default);
}
