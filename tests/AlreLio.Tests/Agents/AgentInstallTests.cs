using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace AlreLio.Tests.Agents;

/// <summary>
/// Remote install over SSH to the sshd of .ci/sshd.sh, whose playbook fetches the stand-in agent
/// package from the repository that script serves.
/// </summary>
[Collection("Agents")]
public sealed class AgentInstallTests(LicensedAgentHost host)
{
    /// <summary>
    /// Each setting takes its environment variable, or writes the fallback into the process
    /// environment when it is unset or empty, so the server started in this process reads the same
    /// value.
    /// </summary>
    private static readonly string SshHost = Env("ALRELIO_TEST_SSH_HOST", "127.0.0.1");
    private static readonly int SshPort = int.Parse(Env("ALRELIO_TEST_SSH_PORT", "2222"));
    private static readonly string SshUser = Env("ALRELIO_TEST_SSH_USER", "alrelio-install");
    private static readonly string SshPassword = Env("ALRELIO_TEST_SSH_PASSWORD", "alrelio-install");

    /// <summary>
    /// A static constructor runs before the first test of this class, so the repository URL is in
    /// place before any install task starts.
    /// </summary>
    static AgentInstallTests()
    {
        // Read by the playbook variables of this very process.
        Env("AGENT_APT_REPOSITORY_BASE_URL", "http://127.0.0.1:8471");
    }

    [Fact]
    public async Task The_playbook_steps_run_in_order_over_ssh_and_each_result_is_recorded()
    {
        var (task, log) = await InstallAsync(SshPassword);

        var labels = log.Where(l => l.Kind == "info").Select(l => l.Text).ToList();
        string[] steps =
        [
            "Install prerequisites", "Install APT signing key", "Add APT repository", "Install agent package",
            "Write agent configuration", "Start agent service",
        ];
        // Filtering to the known labels ignores other info lines but still requires all six, in
        // this order, each exactly once.
        Assert.Equal(steps, labels.Where(steps.Contains));
        // Each step's command follows its label, with the enrollment token kept out of the log.
        foreach (var step in steps)
        {
            Assert.Equal("command", log[log.FindIndex(l => l.Text == step) + 1].Kind);
        }

        // The package name must show on stdout between the package step's label and the next
        // step's label.
        Assert.Contains(log.SkipWhile(l => l.Text != "Install agent package").TakeWhile(l => l.Text != "Write agent configuration"),
            l => l.Kind == "stdout" && l.Text.Contains("alrelio-agent"));
        // Any line with an enrollment token must show only its redacted form.
        Assert.DoesNotContain(log, l => l.Text.Contains("EnrollmentToken enr_") && !l.Text.Contains("enr_[REDACTED]"));
        // The target has no running init system, so the last step may fail; every step before it
        // must have succeeded, and its failure is recorded as the task's.
        if (task["status"]!.GetValue<string>() == "failed")
        {
            Assert.Equal("Start agent service", labels.Last(steps.Contains));
            // On failure the log ends with the last step's stderr and then the closing message.
            Assert.Equal("stderr", log[^2].Kind);
            Assert.Equal("Install failed.", log[^1].Text);
        }
        else
        {
            Assert.Equal("completed", task["status"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task A_wrong_password_ends_in_the_authentication_failure_message()
    {
        // The prefix makes the password wrong whatever the configured one is.
        var (task, log) = await InstallAsync("wrong-" + SshPassword);

        Assert.Equal("failed", task["status"]!.GetValue<string>());
        Assert.Equal("SSH authentication failed. Check username, password, or private key, then try again.", task["errorMessage"]!.GetValue<string>());
        Assert.Equal(("stderr", "SSH authentication failed."), (log[^1].Kind, log[^1].Text));
    }

    private async Task<(JsonNode Task, List<(string Kind, string Text)> Log)> InstallAsync(string password)
    {
        var agentId = await host.CreateAgentAsync(AgentKeys.Unique("install"));
        using var management = host.Management();
        var accepted = await management.PostAsJsonAsync($"/v1/api/management/agent/{agentId}/install", new
        {
            host = SshHost, port = SshPort, username = SshUser, auth_kind = "password", password,
        });
        Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
        var taskId = (await accepted.Content.ReadFromJsonAsync<JsonNode>())!["task_id"]!.GetValue<Guid>();

        JsonNode task;
        // Polls every 500 ms for at most three minutes; past the deadline the task comes back
        // still running and the callers' status assertions fail.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        do
        {
            await Task.Delay(500);
            task = (await management.GetFromJsonAsync<JsonNode>($"/v1/api/management/task/{taskId}"))!;
        }
        while (task["status"]!.GetValue<string>() == "running" && DateTime.UtcNow < deadline);

        var log = (await management.GetFromJsonAsync<JsonNode>($"/v1/api/management/task/{taskId}/log"))!["lines"]!.AsArray()
            .Select(l => (l!["kind"]!.GetValue<string>(), l["text"]!.GetValue<string>()))
            .ToList();
        return (task, log);
    }

    /// <summary>
    /// Empty counts as unset, and the fallback is written back, so every later read of the variable
    /// agrees.
    /// </summary>
    private static string Env(string name, string fallback)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
        {
            Environment.SetEnvironmentVariable(name, fallback);
        }

        return Environment.GetEnvironmentVariable(name)!;
    }
}
