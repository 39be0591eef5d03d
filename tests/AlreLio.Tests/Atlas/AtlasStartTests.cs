/*
 * Covers Atlas start-up work in two classes. The first uses the plain host factory and expects the
 * Atlas management API to answer 403. The second runs in the Atlas collection and checks the
 * ClickHouse schema bootstrap, the backfill of the unified RTT sample table, and the geo reference
 * seed in PostgreSQL. The ClickHouse tests aim the bootstrap at a database name of their own,
 * taken from the factory's connection string, so migrations start from an empty store. The seed
 * tests poll with Until until the seeded rows appear before they read or change them.
 */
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
        // Swapping the database name runs the migrations in a separate database. If the connection
        // string did not contain "Database=atlas", Replace would leave it as it is and the
        // bootstrap would run on the host's own store.
        var empty = factory.ClickHouseConnection.Replace("Database=atlas", "Database=bootstrap_check");

        await AtlasClickHouseBootstrap.ApplyMigrationsAsync(empty);

        await using var conn = new ClickHouseConnection(empty);
        await using var cmd = conn.CreateCommand();
        // The query counts which of the four expected tables exist in the current database.
        cmd.CommandText = "SELECT count() FROM system.tables WHERE database = currentDatabase() AND name IN "
            + "('atlas_probe_result', 'atlas_traceroute_hop', 'atlas_path_trace_leg', 'atlas_triangulation_rtt_sample')";
        // ClickHouse returns count() as an unsigned 64-bit value, so the expected value must be
        // 4UL. A boxed int 4 would not equal the boxed result.
        Assert.Equal(4UL, await cmd.ExecuteScalarAsync());
        // The errors the factory collected must not include any that mention ClickHouse, using an
        // ordinal comparison.
        Assert.DoesNotContain(factory.Errors, e => e.Contains("ClickHouse", StringComparison.Ordinal));
    }

    [Fact]
    public async Task The_unified_sample_backfill_keeps_the_landmark_and_hop_address_of_stored_probe_results()
    {
        await factory.ManagementAsync();
        var store = factory.ClickHouseConnection.Replace("Database=atlas", "Database=backfill_check");
        await AtlasClickHouseBootstrap.ApplyMigrationsAsync(store);
        var landmark = Guid.NewGuid();

        await using var conn = new ClickHouseConnection(store);
        await using (var insert = conn.CreateCommand())
        {
            // Two probe results are inserted, one for each kind of test_key the backfill reads.
            // The first key is "triangulation:" plus the landmark GUID in N format, meaning 32 hex
            // digits without hyphens, bound through the {landmark:String} query parameter. The
            // second key is "hop_refinement:" plus a hop address.
            insert.CommandText = """
                INSERT INTO atlas_probe_result (timestamp, source_agent_id, protocol_kind, ip_version_kind, status_kind, rtt_ms, test_key)
                VALUES (now64(3), generateUUIDv4(), 'icmp', 'ipv4', 'success', 12.5, {landmark:String}),
                       (now64(3), generateUUIDv4(), 'icmp', 'ipv4', 'success', 14.5, 'hop_refinement:198.51.100.7')
                """;
            insert.Parameters.Add(new ClickHouse.Client.ADO.Parameters.ClickHouseDbParameter
            {
                ParameterName = "landmark",
                Value = $"triangulation:{landmark:N}",
            });
            await insert.ExecuteNonQueryAsync();
        }

        // The samples table is still empty, so the next start fills it from the probe results.
        await AtlasClickHouseBootstrap.ApplyMigrationsAsync(store);

        await using var cmd = conn.CreateCommand();
        // The backfilled landmark_id is compared with landmark.ToString(), which is the hyphenated
        // form. So the N-format GUID in the key must come back as the same UUID.
        cmd.CommandText = "SELECT toString(landmark_id) FROM atlas_triangulation_rtt_sample WHERE target_kind = 'pop'";
        Assert.Equal(landmark.ToString(), await cmd.ExecuteScalarAsync());
        // The hop row must keep the address that followed "hop_refinement:" in its test key,
        // stored as target_ip.
        cmd.CommandText = "SELECT target_ip FROM atlas_triangulation_rtt_sample WHERE target_kind = 'traceroute_hop'";
        Assert.Equal("198.51.100.7", await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task The_geo_reference_seed_fills_the_targets_and_a_second_run_adds_nothing()
    {
        await factory.ManagementAsync();
        var dbFactory = factory.Get<IDbContextFactory<AlreLioDbContext>>();
        // The seed fills the table after start-up, so the test polls until at least one target
        // exists before it reads from the table.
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
            // total ignores query filters, so it also counts rows those filters would hide. active
            // counts only IsActive rows.
            total = await db.AtlasGeoReferenceTargets.IgnoreQueryFilters().CountAsync();
            active = await db.AtlasGeoReferenceTargets.CountAsync(x => x.IsActive);
        }

        // The seed runs a second time, directly, on the table that now holds the duplicate
        // hostname.
        await AtlasGeoReferenceSeed.EnsureSeedAsync(dbFactory);

        await using (var db = factory.Db())
        {
            Assert.True(active > 1000, $"{active} seeded targets");
            // An unchanged total means the second run neither inserted nor deleted rows. One fewer
            // active row means one of the two rows sharing the hostname was deactivated; the test
            // does not check which one.
            Assert.Equal(total, await db.AtlasGeoReferenceTargets.IgnoreQueryFilters().CountAsync());
            Assert.Equal(active - 1, await db.AtlasGeoReferenceTargets.CountAsync(x => x.IsActive));
        }
    }

    [Fact]
    public async Task The_geo_reference_seed_places_a_CAIDA_US_vantage_point_at_its_own_city()
    {
        await factory.ManagementAsync();
        await Until(() => { using var db = factory.Db(); return db.AtlasGeoReferenceTargets.Any(x => x.Hostname == "hnl-us.ark.caida.org"); });

        await using var db = factory.Db();
        // SingleAsync also fails if the seed left more than one row for this hostname.
        var honolulu = await db.AtlasGeoReferenceTargets.SingleAsync(x => x.Hostname == "hnl-us.ark.caida.org");
        Assert.Equal("Honolulu", honolulu.City);
        // The precision argument 2 compares the coordinates rounded to two decimal places.
        Assert.Equal(21.3069, honolulu.Latitude, 2);
        Assert.Equal(-157.8583, honolulu.Longitude, 2);
    }

    /// <summary>
    /// Until checks the condition first, so a condition that already holds returns at once.
    /// Otherwise it waits 200 ms between checks and fails its assertion on the first check after
    /// the deadline. The condition runs synchronously, so its database query blocks the calling
    /// thread.
    /// </summary>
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
