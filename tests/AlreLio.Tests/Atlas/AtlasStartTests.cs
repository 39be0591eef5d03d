using System.Net;
using System.Net.Http.Headers;
using AlreLio.Atlas.ClickHouse;
using AlreLio.Atlas.Seed;
using ClickHouse.Client.ADO;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Tests.Atlas;

/// <summary>A normal start: the licence stand-in refuses Atlas, so its management API answers 403.</summary>
public sealed class AtlasUnlicensedTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task The_management_API_is_refused_without_an_Atlas_licence()
    {
        using var client = factory.CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");

        var response = await client.GetAsync("/v1/api/management/atlas/regions");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}

/// <summary>The licensed start-up work: the ClickHouse schema and the geo reference seed.</summary>
[Collection(AtlasCollection.Name)]
public sealed class AtlasStartTests(AtlasHostFactory factory)
{
    [Fact]
    public async Task The_ClickHouse_bootstrap_completes_on_an_empty_store()
    {
        await factory.ManagementAsync();
        var empty = factory.ClickHouseConnection.Replace("Database=atlas", "Database=bootstrap_check");

        await AtlasClickHouseBootstrap.ApplyMigrationsAsync(empty);

        await using var conn = new ClickHouseConnection(empty);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count() FROM system.tables WHERE database = currentDatabase() AND name IN "
            + "('atlas_probe_result', 'atlas_traceroute_hop', 'atlas_path_trace_leg', 'atlas_triangulation_rtt_sample')";
        Assert.Equal(4UL, await cmd.ExecuteScalarAsync());
        Assert.DoesNotContain(factory.Errors, e => e.Contains("ClickHouse", StringComparison.Ordinal));
    }

    [Fact]
    public async Task The_geo_reference_seed_fills_the_targets_and_a_second_run_adds_nothing()
    {
        await factory.ManagementAsync();
        var dbFactory = factory.Get<IDbContextFactory<AlreLioDbContext>>();
        await Until(() => { using var db = factory.Db(); return db.AtlasGeoReferenceTargets.Any(); });

        int total, active;
        await using (var db = factory.Db())
        {
            var seeded = await db.AtlasGeoReferenceTargets.FirstAsync(x => x.Hostname != null);
            // A repeated hostname, as an older seed could leave behind.
            db.AtlasGeoReferenceTargets.Add(new()
            {
                Id = Guid.NewGuid(), Name = seeded.Name, Hostname = seeded.Hostname, Ipv4 = seeded.Ipv4,
                SourceKind = seeded.SourceKind, IsActive = true, CreatedAtUtc = DateTime.UtcNow.AddMinutes(1)
            });
            await db.SaveChangesAsync();
            total = await db.AtlasGeoReferenceTargets.IgnoreQueryFilters().CountAsync();
            active = await db.AtlasGeoReferenceTargets.CountAsync(x => x.IsActive);
        }

        await AtlasGeoReferenceSeed.EnsureSeedAsync(dbFactory);

        await using (var db = factory.Db())
        {
            Assert.True(active > 1000, $"{active} seeded targets");
            Assert.Equal(total, await db.AtlasGeoReferenceTargets.IgnoreQueryFilters().CountAsync());
            Assert.Equal(active - 1, await db.AtlasGeoReferenceTargets.CountAsync(x => x.IsActive));
        }
    }

    internal static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            await Task.Delay(200);
        }
    }
}
