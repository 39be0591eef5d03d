/*
 * Looks up device detail for one traceroute hop IP; the result may be null.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasHopDeviceDetailService
{
    Task<AtlasHopDeviceDetailResponse?> FindByHopIpAsync(
        string hopIp,
        CancellationToken cancellationToken = default);
}
