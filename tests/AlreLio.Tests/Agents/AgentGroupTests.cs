/*
 * Tests the agent-group management API on a licensed host shared by the "Agents" collection. Every
 * agent, group name and regex carries a unique key or a random tag, so no condition can match
 * agents left by other tests in the same store. For a manual group, membership is read from both
 * sides: the group's members and the agent's groups. For a dynamic group, the agents report their
 * hostname, OS and kernel through the observation mutation service from the host's container. The
 * refresh endpoint is then called, and the expected members are the ones it leaves.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Agents;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and they all use one LicensedAgentHost, so
/// rows written by earlier tests are still in the store.
/// </summary>
[Collection("Agents")]
public sealed class AgentGroupTests(LicensedAgentHost host)
{
    [Fact]
    public async Task A_manual_group_holds_the_agents_it_names()
    {
        var member = await host.CreateAgentAsync(AgentKeys.Unique("manual"));
        // This agent is not named in the group. The Single assertion below then proves that the
        // group holds only the named agent, not every agent the host knows.
        await host.CreateAgentAsync(AgentKeys.Unique("outsider"));
        using var management = host.Management();

        var created = await management.PostAsJsonAsync("/v1/api/management/agent-group", new
        {
            name = AgentKeys.Unique("manual-group"), description = "", groupKind = "manual", agentIds = new[] { member },
        });
        // The group id comes from the JSON body of the create response. If the "id" field is
        // missing, the null-forgiving chain throws instead of failing an assertion.
        var groupId = (await created.Content.ReadFromJsonAsync<JsonNode>())!["id"]!.GetValue<Guid>();
        var members = await management.GetFromJsonAsync<JsonArray>($"/v1/api/management/agent-group/{groupId}/members");
        // Membership is also read from the agent's side, so both lookups must agree on the single
        // group.
        var groups = await management.GetFromJsonAsync<JsonArray>($"/v1/api/management/agent/{member}/groups");

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var row = Assert.Single(members!);
        Assert.Equal(member, row!["agentId"]!.GetValue<Guid>());
        // sourceKind records how the agent joined the group, and "manual" is expected for an agent
        // named in agentIds.
        Assert.Equal("manual", row["sourceKind"]!.GetValue<string>());
        Assert.Equal(groupId, Assert.Single(groups!)!["groupId"]!.GetValue<Guid>());
    }

    [Fact]
    public async Task A_dynamic_group_switched_to_manual_holds_only_the_agents_it_names()
    {
        // The first eight hex characters of a fresh GUID tag this run's agent names and hostname.
        // The anchored pattern ^web\.{tag}$ can then only match the matched agent.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var matched = await host.CreateAgentAsync($"matched-{tag}");
        var named = await host.CreateAgentAsync($"named-{tag}");
        // Only the matched agent reports a hostname, and it is the one the dynamic condition
        // names. The named agent reports nothing, so it could only join by being named.
        await host.Services.GetRequiredService<IAgentObservationMutationService>().UpsertAsync(matched, $"web.{tag}", "debian", "6.1");
        using var management = host.Management();
        var created = await management.PostAsJsonAsync("/v1/api/management/agent-group", new
        {
            name = "switched-" + tag, description = "", groupKind = "dynamic", conditionMode = "and",
            conditions = new[] { new { parameter = "Agent.Hostname", regex = $"^web\\.{tag}$" } },
        });
        var groupId = (await created.Content.ReadFromJsonAsync<JsonNode>())!["id"]!.GetValue<Guid>();

        // The PATCH changes the kind and names one agent. The Single assertion that follows
        // requires the hostname-matched agent to be absent afterwards.
        var switched = await management.PatchAsJsonAsync($"/v1/api/management/agent-group/{groupId}", new { groupKind = "manual", agentIds = new[] { named } });
        var members = await management.GetFromJsonAsync<JsonArray>($"/v1/api/management/agent-group/{groupId}/members");

        Assert.Equal(HttpStatusCode.OK, switched.StatusCode);
        var row = Assert.Single(members!);
        Assert.Equal(named, row!["agentId"]!.GetValue<Guid>());
        Assert.Equal("manual", row["sourceKind"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_dynamic_group_with_a_backreference_pattern_is_refused_as_a_bad_request()
    {
        using var management = host.Management();

        // The pattern uses the backreference \1, and the group must be refused with 400 when it is
        // created.
        var created = await management.PostAsJsonAsync("/v1/api/management/agent-group", new
        {
            name = AgentKeys.Unique("backreference"), description = "", groupKind = "dynamic", conditionMode = "and",
            conditions = new[] { new { parameter = "Agent.Name", regex = "^(web)-\\1$" } },
        });

        Assert.Equal(HttpStatusCode.BadRequest, created.StatusCode);
    }

    /// <summary>
    /// At use, each value gets the case's tag: a name becomes "{name}-{tag}", a hostname
    /// "{hostname}.{tag}", and OS and kernel "{os}-{tag}" and "{kernel}-{tag}". In the third case,
    /// ^6\.1-{t}$ matches "6.1-tag" for a and c, but not "6.12-tag" for b. Agent.Name=-{t}$ matches
    /// all three, so the "and" leaves a and c.
    /// </summary>
    private static readonly (string Name, string Hostname, string OS, string Kernel)[] Hosts =
        [("a", "web", "debian", "6.1"), ("b", "db", "debian", "6.12"), ("c", "web", "ubuntu", "6.1")];

    /// <summary>
    /// Agents a (web, debian, 6.1), b (db, debian, 6.12) and c (web, ubuntu, 6.1); {t} is the case's
    /// own tag, so agents of other tests never match.
    /// </summary>
    [Theory]
    [InlineData("and", "Agent.Hostname=^web\\.{t}$|Agent.OS=^debian-{t}$", "a")]
    [InlineData("or", "Agent.Name=^b-{t}$|Agent.OS=^ubuntu-{t}$", "b,c")]
    [InlineData("and", "Agent.OS.Kernel=^6\\.1-{t}$|Agent.Name=-{t}$", "a,c")]
    [InlineData("or", "Agent.OS.Kernel=^6\\.12-{t}$|Agent.Hostname=^db\\.{t}$", "b")]
    public async Task A_dynamic_group_selects_agents_by_their_conditions_on_refresh(string mode, string conditions, string expected)
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var observations = host.Services.GetRequiredService<IAgentObservationMutationService>();
        var agents = new Dictionary<string, Guid>();
        foreach (var (name, _, _, _) in Hosts)
        {
            agents[name] = await host.CreateAgentAsync($"{name}-{tag}");
        }

        using var management = host.Management();
        var created = await management.PostAsJsonAsync("/v1/api/management/agent-group", new
        {
            name = "dynamic-" + tag, description = "", groupKind = "dynamic", conditionMode = mode,
            conditions = conditions.Replace("{t}", tag).Split('|').Select(c => c.Split('=', 2)).Select(c => new { parameter = c[0], regex = c[1] }),
        });
        var groupId = (await created.Content.ReadFromJsonAsync<JsonNode>())!["id"]!.GetValue<Guid>();
        // The hosts report their details only after the group exists: the refresh picks them up.
        foreach (var (name, hostname, os, kernel) in Hosts)
        {
            await observations.UpsertAsync(agents[name], $"{hostname}.{tag}", $"{os}-{tag}", $"{kernel}-{tag}");
        }

        var refreshed = await management.PostAsync($"/v1/api/management/agent-group/{groupId}/refresh", null);
        var members = await management.GetFromJsonAsync<JsonArray>($"/v1/api/management/agent-group/{groupId}/members");

        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        // Both id lists are ordered, so members are compared regardless of the order the API
        // returns them in. A duplicate member would still make the sequences differ.
        Assert.Equal(
            expected.Split(',').Select(n => agents[n]).Order(),
            members!.Select(m => m!["agentId"]!.GetValue<Guid>()).Order());
        Assert.All(members!, m => Assert.Equal("dynamic", m!["sourceKind"]!.GetValue<string>()));
    }
}
