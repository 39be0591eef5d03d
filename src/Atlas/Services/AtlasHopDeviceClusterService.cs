/*
 * Holds the dependencies shared by the partial class: the context factory the batch jobs use to
 * open their own contexts, the RTT median store, the configuration that supplies the RTT
 * correlation minimum, and the logger used for cross-ASN merge warnings. It also recomputes
 * normalized hostnames, which the clustering methods compare.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;
 
/// <summary>Groups traceroute hop geo rows that represent the same device via PTR alias labels.</summary>
public sealed partial class AtlasHopDeviceClusterService : IAtlasHopDeviceClusterService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasTriangulationRttSampleStore _triangulationRttSampleStore;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasHopDeviceClusterService> _logger;

    public AtlasHopDeviceClusterService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        AtlasConfig atlasConfig,
        ILogger<AtlasHopDeviceClusterService> logger)
    {
        _dbFactory = dbFactory;
        _triangulationRttSampleStore = triangulationRttSampleStore;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    /// <summary>
    /// Overwrites NormalizedHostname from Hostname on every call. The clustering methods call it
    /// before reading that field, so stale stored values are refreshed first.
    /// </summary>
    public void ApplyNormalizedHostname(AtlasTracerouteHopGeoEntity row)
        => row.NormalizedHostname = AtlasHopDeviceCorrelation.AtlasHopHostnameCorrelation.Normalize(row.Hostname);
}
