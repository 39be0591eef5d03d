using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AlreLio.Background;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlreLio.Tests.Agents;

[Collection("Agents")]
public sealed class CloudHostTests(LicensedAgentHost host)
{
    /// <summary>
    /// Each case reports an outcome and expects the host status it maps to: completed gives ready
    /// with no error, failed gives failed with the reported text.
    /// </summary>
    [Theory]
    [InlineData("completed", "ready", null)]
    [InlineData("failed", "failed", "disk full")]
    public async Task The_agent_claims_the_rendered_playbook_and_reports_its_outcome(string outcome, string status, string? error)
    {
        var (agent, hostId) = await EnabledHostAsync();
        using var client = host.AgentClient(agent.CertificatePem);

        var claim = await ClaimAsync(client, "bookworm");
        var report = await client.PostAsJsonAsync("/v1/api/clients/me/cloud/provision-report", new
        {
            id_host = hostId, id_task = claim["id_task"]!.GetValue<Guid>(), outcome, error,
        });

        // A bookworm claim resolves to the debian-bookworm playbook.
        Assert.Equal("debian-bookworm", claim["playbook_id"]!.GetValue<string>());
        var steps = claim["steps"]!.AsArray();
        Assert.Equal(
            ["Check operating system", "Prepare marker directory", "Record provisioned playbook"],
            steps.Select(s => s!["label"]!.GetValue<string>()));
        // No template placeholder may survive rendering of any step script.
        Assert.DoesNotContain(steps, s => s!["script"]!.GetValue<string>().Contains("{{"));
        Assert.Equal(HttpStatusCode.NoContent, report.StatusCode);
        var state = await HostAsync(hostId);
        Assert.Equal(status, state["provision_status"]!.GetValue<string>());
        // In the completed case the error may be absent, hence the conditional access that yields
        // null.
        Assert.Equal(error, state["provision_error"]?.GetValue<string>());
    }

    [Fact]
    public async Task A_claim_from_an_unsupported_os_fails_the_host()
    {
        var (agent, hostId) = await EnabledHostAsync();
        using var client = host.AgentClient(agent.CertificatePem);

        // buster has no playbook, so the claim is refused and the host fails with the playbook id
        // in its error.
        var response = await client.PostAsJsonAsync("/v1/api/clients/me/cloud/provision-claim", new { os_id = "debian", os_version_codename = "buster" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var state = await HostAsync(hostId);
        Assert.Equal("failed", state["provision_status"]!.GetValue<string>());
        Assert.Contains("debian-buster", state["provision_error"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_deleted_host_is_no_longer_a_cloud_host_for_its_agent()
    {
        var (agent, hostId) = await EnabledHostAsync();
        using var client = host.AgentClient(agent.CertificatePem);
        using var management = host.Management();

        // Once the host is deleted, the agent reads cloud as disabled and a later claim finds no
        // host.
        Assert.Equal(HttpStatusCode.NoContent, (await management.DeleteAsync($"/v1/api/management/cloud-host/{hostId}")).StatusCode);

        var status = await client.GetFromJsonAsync<JsonNode>("/v1/api/clients/me/cloud");
        Assert.False(status!["enabled"]!.GetValue<bool>());
        var claim = await client.PostAsJsonAsync("/v1/api/clients/me/cloud/provision-claim", new { os_id = "debian", os_version_codename = "bookworm" });
        Assert.Equal(HttpStatusCode.NotFound, claim.StatusCode);
    }

    [Fact]
    public async Task A_claim_never_reported_times_out_through_the_worker()
    {
        var (agent, hostId) = await EnabledHostAsync();
        using var client = host.AgentClient(agent.CertificatePem);
        var taskId = (await ClaimAsync(client, "bookworm"))["id_task"]!.GetValue<Guid>();
        await using (var db = await host.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync())
        {
            // Backdates the claimed task's start by 31 minutes, so it counts as overdue without
            // real waiting.
            await db.Tasks.Where(t => t.Id == taskId).ExecuteUpdateAsync(s => s.SetProperty(t => t.StartedAt, DateTime.UtcNow.AddMinutes(-31)));
        }

        // The worker as a production start runs it (the Testing environment keeps workers idle).
        using var worker = new CloudHostProvisionTimeoutWorker(
            new HostingEnvironment { EnvironmentName = Environments.Production },
            host.Services.GetRequiredService<ICloudHostMutationService>(),
            NullLogger<CloudHostProvisionTimeoutWorker>.Instance);
        // Polls every 200 ms for up to 20 s; the worker is stopped before any assertion, whatever
        // the outcome.
        worker.Start(CancellationToken.None);
        JsonNode state;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        do
        {
            await Task.Delay(200);
            state = await HostAsync(hostId);
        }
        while (state["provision_status"]!.GetValue<string>() != "failed" && DateTime.UtcNow < deadline);
        worker.Stop();

        Assert.Equal("failed", state["provision_status"]!.GetValue<string>());
        Assert.Equal("Cloud Host provisioning timed out waiting for the Agent.", state["provision_error"]!.GetValue<string>());
        using var management = host.Management();
        var task = await management.GetFromJsonAsync<JsonNode>($"/v1/api/management/task/{taskId}");
        // The overdue claim fails its task as well as the host.
        Assert.Equal("failed", task!["status"]!.GetValue<string>());
    }

    /// <summary>An enrolled agent enabled as a cloud host, with its provisioning waiting for a claim.</summary>
    internal static async Task<(TestAgent Agent, Guid HostId)> EnabledHostAsync(LicensedAgentHost host)
    {
        var agent = await host.EnrolledAgentAsync(AgentKeys.Unique("cloud"));
        using var management = host.Management();
        var created = await management.PostAsJsonAsync("/v1/api/management/cloud-host", new { id_agent = agent.Id });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var body = (await created.Content.ReadFromJsonAsync<JsonNode>())!;
        // A new cloud host stays in provisioning until its agent claims and reports.
        Assert.Equal("provisioning", body["provision_status"]!.GetValue<string>());
        return (agent, body["id"]!.GetValue<Guid>());
    }

    /// <summary>
    /// Claims as a Debian agent of the given codename and requires 200; the terminal tests use it
    /// too.
    /// </summary>
    internal static async Task<JsonNode> ClaimAsync(HttpClient agent, string codename)
    {
        var response = await agent.PostAsJsonAsync("/v1/api/clients/me/cloud/provision-claim", new { os_id = "debian", os_version_codename = codename });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    private Task<(TestAgent Agent, Guid HostId)> EnabledHostAsync() => EnabledHostAsync(host);

    private async Task<JsonNode> HostAsync(Guid hostId)
    {
        using var management = host.Management();
        return (await management.GetFromJsonAsync<JsonNode>($"/v1/api/management/cloud-host/{hostId}"))!;
    }
}
