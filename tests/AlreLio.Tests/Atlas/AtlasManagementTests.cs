/*
 * Calls the Atlas management API through the client from AtlasHostFactory. It checks catalogue
 * create, read, update and delete, error statuses, landmark creation, incident reconciliation, the
 * POP matrix and stored measurement plans. OkAsync asserts a status and parses the body as a
 * JsonElement, and Ids reads the id of each array item, so most checks work on raw JSON. Some
 * tests seed rows directly, or call the incident correlator and the measurement planner from the
 * service container.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Tests.Atlas;

/// <summary>The Atlas management API behind the licence: catalogue, landmarks, incidents and views.</summary>
[Collection(AtlasCollection.Name)]
public sealed class AtlasManagementTests(AtlasHostFactory factory)
{
    private const string Api = "/v1/api/management/atlas";

    private static async Task<JsonElement> OkAsync(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        // On a status mismatch, the assertion message carries the actual status and the raw body.
        Assert.True(response.StatusCode == status, $"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Expects a JSON array whose items each have a Guid "id" property.
    /// </summary>
    private static IEnumerable<Guid> Ids(JsonElement list) => list.EnumerateArray().Select(x => x.GetProperty("id").GetGuid());

    [Fact]
    public async Task Regions_POPs_and_subnets_are_created_read_changed_and_deleted()
    {
        using var client = await factory.ManagementAsync();
        // The name is trimmed on create, so " Europe " comes back as "Europe".
        var region = await OkAsync(await client.PostAsJsonAsync($"{Api}/regions", new { name = " Europe ", code = "eu" }));
        var regionId = region.GetProperty("id").GetGuid();
        Assert.Equal("Europe", region.GetProperty("name").GetString());
        // Sends only the name; the new name is checked later through the region list.
        await OkAsync(await client.PutAsJsonAsync($"{Api}/regions/{regionId}", new { name = "Western Europe" }));

        var pop = await OkAsync(await client.PostAsJsonAsync($"{Api}/pops",
            new { name = "Paris 1", idAtlasRegion = regionId, countryCode = "FR", declaredLatitude = 48.86, declaredLongitude = 2.35 }));
        var popId = pop.GetProperty("id").GetGuid();
        await OkAsync(await client.PutAsJsonAsync($"{Api}/pops/{popId}", new { city = "Paris" }));
        var read = await OkAsync(await client.GetAsync($"{Api}/pops/{popId}"));
        Assert.Equal("Paris", read.GetProperty("city").GetString());
        // With only declared coordinates set, the effective latitude equals the declared 48.86.
        Assert.Equal(48.86, read.GetProperty("effectiveLatitude").GetDouble());

        var subnet = await OkAsync(await client.PostAsJsonAsync($"{Api}/subnets", new { idAtlasPop = popId, prefix = "192.0.2.0/24" }));
        Assert.Contains(subnet.GetProperty("id").GetGuid(), Ids(await OkAsync(await client.GetAsync($"{Api}/subnets"))));
        var regions = await OkAsync(await client.GetAsync($"{Api}/regions"));
        Assert.Contains(regions.EnumerateArray(), r => r.GetProperty("name").GetString() == "Western Europe");

        // Children are deleted first, subnet then POP then region, and each delete answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Api}/subnets/{subnet.GetProperty("id").GetGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Api}/pops/{popId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Api}/regions/{regionId}")).StatusCode);
        Assert.DoesNotContain(popId, Ids(await OkAsync(await client.GetAsync($"{Api}/pops"))));
        Assert.DoesNotContain(regionId, Ids(await OkAsync(await client.GetAsync($"{Api}/regions"))));
    }

    /// <summary>
    /// Each case replaces {id} with a fresh GUID, so the lookups find nothing. The POST bodies fail
    /// validation through a blank name, a latitude without a longitude, and a three-letter country
    /// code.
    /// </summary>
    [Theory]
    [InlineData("GET", "pops/{id}", null, HttpStatusCode.NotFound)]
    [InlineData("PUT", "regions/{id}", """{"name":"x"}""", HttpStatusCode.NotFound)]
    [InlineData("DELETE", "subnets/{id}", null, HttpStatusCode.NotFound)]
    [InlineData("POST", "regions", """{"name":" "}""", HttpStatusCode.BadRequest)]
    [InlineData("POST", "pops", """{"name":"half","declaredLatitude":1.5}""", HttpStatusCode.BadRequest)]
    [InlineData("POST", "geo-reference-target", """{"name":"n","hostname":"h.example","ipv4":"198.51.100.9","latitude":1,"longitude":2,"countryCode":"FRA"}""", HttpStatusCode.BadRequest)]
    public async Task A_missing_row_answers_404_and_a_rejected_request_400(string method, string path, string? body, HttpStatusCode expected)
    {
        using var client = await factory.ManagementAsync();
        using var request = new HttpRequestMessage(new HttpMethod(method), $"{Api}/{path.Replace("{id}", Guid.NewGuid().ToString())}");
        // Only the cases with a body send JSON content; the GET and DELETE cases go without one.
        if (body is not null)
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

        var response = await client.SendAsync(request);

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task A_geo_reference_target_is_added_listed_and_not_added_twice()
    {
        using var client = await factory.ManagementAsync();
        // The country code is sent in lowercase and is expected back in uppercase.
        var body = new { name = "Lab landmark", hostname = "lm1.lab.example", ipv4 = "198.51.100.7", latitude = 45.76, longitude = 4.84, countryCode = "fr", asn = 64500 };

        var created = await OkAsync(await client.PostAsJsonAsync($"{Api}/geo-reference-target", body), HttpStatusCode.Created);
        // "body with { }" copies the anonymous object with the same values, so the second post
        // repeats the landmark and gets 409.
        var again = await client.PostAsJsonAsync($"{Api}/geo-reference-target", body with { });

        Assert.Equal("FR", created.GetProperty("countryCode").GetString());
        Assert.Contains(created.GetProperty("id").GetGuid(), Ids(await OkAsync(await client.GetAsync($"{Api}/geo-reference-target"))));
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task The_incident_reconciler_opens_one_incident_per_failed_POP_and_the_dashboard_counts_it()
    {
        using var client = await factory.ManagementAsync();
        var popId = Guid.NewGuid();
        await using (var db = factory.Db())
        {
            // A POP whose geo triangulation status is Failed is seeded for the reconciler to act
            // on.
            db.AtlasPops.Add(new AtlasPopEntity
            {
                Id = popId, Name = "Failed POP", CreatedAtUtc = DateTime.UtcNow,
                GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Failed
            });
            await db.SaveChangesAsync();
        }

        var correlator = factory.Get<IAtlasIncidentCorrelator>();
        await correlator.ReconcileOpenIncidentsAsync();
        // A second pass must not open another incident for the same POP; the Single assertion
        // below checks this.
        await correlator.ReconcileOpenIncidentsAsync();

        var incidents = (await OkAsync(await client.GetAsync($"{Api}/incident"))).EnumerateArray()
            .Where(x => x.GetProperty("idAtlasPop").GetGuid() == popId).ToList();
        var incident = Assert.Single(incidents);
        var one = await OkAsync(await client.GetAsync($"{Api}/incident/{incident.GetProperty("id").GetGuid()}"));
        Assert.Equal("open", one.GetProperty("statusKind").GetString());
        var dashboard = await OkAsync(await client.GetAsync($"{Api}/dashboard"));
        // The assertion uses at least one because the host is shared, so incidents from other
        // tests may also be open.
        Assert.True(dashboard.GetProperty("openIncidents").GetInt32() >= 1);
        Assert.Equal(JsonValueKind.Object, dashboard.GetProperty("operations").ValueKind);
        await OkAsync(await client.GetAsync($"{Api}/operations"));
    }

    [Fact]
    public async Task The_POP_matrix_lists_the_POPs()
    {
        using var client = await factory.ManagementAsync();
        // A POP with only a name is enough to appear in the matrix's pops list.
        var pop = await OkAsync(await client.PostAsJsonAsync($"{Api}/pops", new { name = "Matrix POP" }));

        var matrix = await OkAsync(await client.GetAsync($"{Api}/pop-matrix"));

        Assert.Contains(pop.GetProperty("id").GetGuid(), Ids(matrix.GetProperty("pops")));
    }

    [Fact]
    public async Task A_stored_measurement_plan_is_listed_and_read_for_its_agent()
    {
        using var client = await factory.ManagementAsync();
        var (agentId, _) = await factory.AgentAsync("plan");
        var pop = await OkAsync(await client.PostAsJsonAsync($"{Api}/pops", new { name = "Plan POP" }));
        await using (var db = factory.Db())
        {
            // The mesh profile links the agent to the POP whose name the plan views report.
            db.AtlasAgentMeshProfiles.Add(new AtlasAgentMeshProfileEntity
            {
                Id = Guid.NewGuid(), IdAgent = agentId, IdAtlasPop = pop.GetProperty("id").GetGuid(), Enabled = true, CreatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        var planner = factory.Get<IAtlasMeasurementPlanner>();
        // The plan is built and stored directly through the planner. The null-forgiving operator
        // expects a plan once the agent has an enabled profile.
        await planner.PersistPlanAsync(agentId, (await planner.BuildPlanForAgentAsync(agentId))!);

        var listed = await OkAsync(await client.GetAsync($"{Api}/measurement-plans"));
        var one = await OkAsync(await client.GetAsync($"{Api}/measurement-plans/{agentId}"));

        // The list entry for this agent and the single read both report the POP name taken from
        // the mesh profile.
        Assert.Contains(listed.EnumerateArray(), x => x.GetProperty("agentId").GetGuid() == agentId && x.GetProperty("popName").GetString() == "Plan POP");
        Assert.Equal("Plan POP", one.GetProperty("popName").GetString());
    }
}
