/*
 * Starts a remote agent install over SSH and tracks it as a task. StartInstallAsync validates the
 * request, checks the agent, clears its setup-failed flag and, inside a transaction, refuses to
 * start if an open agent.install task already names this agent; otherwise it records a Running
 * task and launches a background run. That run resolves AgentRemoteInstallExecutor from a new
 * service scope. The executor connects, reads /etc/os-release to pick a playbook, issues an
 * enrollment token and runs each playbook step with root elevation, logging every command and its
 * output to the task log. The per-task cancellation token is registered before the run starts and
 * released when it ends, and TryFinalizeTaskAsync writes a final status only while the task is not
 * already in a terminal state.
 */
using AlreLio.Shared;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Data;
using AlreLio.Data.Persistence.Agent;
using AlreLio.Data.Persistence.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Sockets;
using System.Text.Json;

namespace AlreLio.Agent;

/// <summary>
/// Records and launches the install, then returns the task id without waiting for the SSH work to
/// finish.
/// </summary>
public sealed class AgentRemoteInstallService : IAgentRemoteInstallService
{
    /// <summary>
    /// Contexts are created per call from the factory, so this service and the background executor
    /// never share one.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// Builds a fresh scope for the background run, so the scoped services it resolves are not tied
    /// to the caller's scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentCatalogueQuery _agentCatalogue;
    private readonly IAgentMutationService _agentMutation;
    /// <summary>
    /// Hands out a cancellation token per task id; Register and Release bracket the background run
    /// so stopping the task can cancel it.
    /// </summary>
    private readonly IAlreLioTaskRunCancellation _runCancellation;
    private readonly ILogger<AgentRemoteInstallService> _logger;

    public AgentRemoteInstallService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IServiceScopeFactory scopeFactory,
        IAgentCatalogueQuery agentCatalogue,
        IAgentMutationService agentMutation,
        IAlreLioTaskRunCancellation runCancellation,
        ILogger<AgentRemoteInstallService> logger)
    {
        _dbFactory = dbFactory;
        _scopeFactory = scopeFactory;
        _agentCatalogue = agentCatalogue;
        _agentMutation = agentMutation;
        _runCancellation = runCancellation;
        _logger = logger;
    }

    /// <summary>
    /// Throws argument exceptions for a malformed request, and InvalidOperationException when the
    /// agent is missing, revoked or already has an open install. The returned TaskId is the id of
    /// the Running task row, and the install continues after this returns.
    /// </summary>
    public async Task<AgentRemoteInstallStartResult> StartInstallAsync(
        Guid agentId,
        AgentRemoteInstallRequest request,
        string requestedBy,
        string correlationId,
        CancellationToken ct = default)
    {
        // Validation runs before any database work, so a bad request leaves no task row and does
        // not clear the setup-failed flag.
        ValidateRequest(request);

        var agent = await _agentCatalogue.FindAsync(agentId, ct).ConfigureAwait(false);
        if (agent is null)
            throw new InvalidOperationException("Agent was not found.");
        if (agent.Status == AgentAccessStatus.Revoked)
            throw new InvalidOperationException("Cannot install on a revoked agent.");

        var taskId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        // Any channel other than Testing is written to the payload as stable.
        var releaseChannel = request.ReleaseChannel == AgentAptReleaseChannel.Testing ? "testing" : "stable";
        // The payload carries the agent id, so the open-task check below can find this install by
        // scanning payload JSON for the Guid.
        var payload = JsonSerializer.Serialize(new { AgentId = agentId, AgentName = agent.Name, ReleaseChannel = releaseChannel });

        // The flag is cleared before the duplicate check, so it is cleared even when the start is
        // then rejected as already in progress.
        await _agentMutation.ClearSetupFailedAsync(agentId, ct).ConfigureAwait(false);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The lookup and the insert share one transaction, so the check and the new Running row
        // are committed together.
        await using var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        var active = await AlreLioOpenTaskLookup.HasOpenTaskByPayloadJsonAsync(
            db,
            "agent.install",
            json => AlreLioOpenTaskLookup.PayloadJsonContainsGuid(json, agentId),
            ct).ConfigureAwait(false);
        if (active)
            throw new InvalidOperationException("An agent install is already in progress for this agent.");

        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "agent.install",
            Status = AlreLioTaskStatus.Running,
            RequestedBy = requestedBy,
            PayloadJson = payload,
            CreatedAt = now,
            StartedAt = now,
            CorrelationId = correlationId
        });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);

        var installRequest = request;
        // Registered before the background run starts; the finally below releases it whatever the
        // outcome.
        var installCt = _runCancellation.Register(taskId);
        // Fire-and-forget: CancellationToken.None means the run is always scheduled and the
        // caller's ct never reaches it, so only installCt can stop the install.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var scope = _scopeFactory.CreateAsyncScope();
                var executor = scope.ServiceProvider.GetRequiredService<AgentRemoteInstallExecutor>();
                try
                {
                    await executor.ExecuteAsync(taskId, agentId, agent.Name, installRequest, installCt).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // ExecuteAsync handles its own failures, so this covers what still escapes,
                    // such as an exception from its own failure handling. CancellationToken.None
                    // lets the failure be recorded even after installCt was cancelled.
                    _logger.LogError(ex, "Agent install task {TaskId} failed unexpectedly.", taskId);
                    await executor.FailInstallAsync(taskId, agentId, ex, CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                _runCancellation.Release(taskId);
            }
        }, CancellationToken.None);

        return new AgentRemoteInstallStartResult { TaskId = taskId };
    }

    /// <summary>
    /// Checks only field presence, port range and the auth-kind combination; reachability and
    /// credentials are left to the SSH connect.
    /// </summary>
    private static void ValidateRequest(AgentRemoteInstallRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Host))
            throw new ArgumentException("host is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Username))
            throw new ArgumentException("username is required.", nameof(request));
        // Port 0 or 65536 is rejected; 22 passes.
        if (request.Port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(request), "port must be between 1 and 65535.");

        // Password auth needs a non-empty password, and whitespace is accepted. Private-key auth
        // needs non-blank PEM text and forbids a root password, so su elevation is possible only
        // with password login.
        if (request.AuthKind == AgentRemoteInstallAuthKind.Password)
        {
            if (string.IsNullOrEmpty(request.Password))
                throw new ArgumentException("password is required for password authentication.", nameof(request));
        }
        else if (request.AuthKind == AgentRemoteInstallAuthKind.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(request.PrivateKeyPem))
                throw new ArgumentException("privateKeyPem is required for private key authentication.", nameof(request));
            if (!string.IsNullOrEmpty(request.RootPassword))
                throw new ArgumentException("root_password is only allowed with password authentication.", nameof(request));
        }
        else
        {
            throw new ArgumentException("authKind must be password or private_key.", nameof(request));
        }
    }
}

/// <summary>
/// Performs the SSH install for one task and records its final state through TryFinalizeTaskAsync.
/// </summary>
internal sealed class AgentRemoteInstallExecutor
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAgentMutationService _agentMutation;
    private readonly IAlreLioConfigurationService _configuration;
    private readonly AlreLioTaskLogWriter _log;
    private readonly AlreLioTaskLogHub _logHub;
    private readonly ILogger<AgentRemoteInstallExecutor> _logger;

    public AgentRemoteInstallExecutor(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAgentMutationService agentMutation,
        IAlreLioConfigurationService configuration,
        AlreLioTaskLogWriter log,
        AlreLioTaskLogHub logHub,
        ILogger<AgentRemoteInstallExecutor> logger)
    {
        _dbFactory = dbFactory;
        _agentMutation = agentMutation;
        _configuration = configuration;
        _log = log;
        _logHub = logHub;
        _logger = logger;
    }

    /// <summary>
    /// Every exception, including cancellation through ct, is passed to FailInstallAsync. If the
    /// task was already finalized, nothing more is written.
    /// </summary>
    public async Task ExecuteAsync(
        Guid taskId,
        Guid agentId,
        string agentName,
        AgentRemoteInstallRequest request,
        CancellationToken ct)
    {
        try
        {
            var agentPublicServerUrl = _configuration.GetAgentPublicServerUrl();
            await _log.AppendAsync(
                taskId,
                "info",
                $"Connecting to {request.Username}@{request.Host}:{request.Port}...",
                ct).ConfigureAwait(false);

            // Connect failures such as timeouts, unreachable hosts or rejected credentials surface
            // here and are mapped to user-facing text by the Resolve methods.
            using var client = CreateSshClient(request);
            await client.ConnectAsync(ct).ConfigureAwait(false);

            // Prints ID-VERSION_CODENAME from /etc/os-release, or nothing when either field is
            // missing. For example, debian and bookworm give debian-bookworm, which is used as the
            // playbook id; an empty result fails the lookup below, and the error lists the
            // supported ids.
            var osProbe = await RunRemoteCaptureAsync(
                client,
                _log,
                taskId,
                ". /etc/os-release 2>/dev/null; if [ -n \"$ID\" ] && [ -n \"$VERSION_CODENAME\" ]; then printf '%s-%s\\n' \"$ID\" \"$VERSION_CODENAME\"; fi",
                ct).ConfigureAwait(false);
            var playbookId = osProbe.Trim().ToLowerInvariant();
            if (!AgentInstallPlaybookCatalog.Exists(playbookId))
            {
                var supported = string.Join(", ", AgentInstallPlaybookCatalog.List().Select(p => p.Id));
                throw new InvalidOperationException(
                    $"Unsupported OS playbook '{playbookId}'. Supported: {supported}.");
            }

            var playbook = AgentInstallPlaybookCatalog.Get(playbookId);
            var aptSuite = AgentProductionInstallConstants.ResolveAptSuite(playbook.Codename, request.ReleaseChannel);
            await _log.AppendAsync(
                taskId,
                "info",
                $"OS playbook: {playbookId}; APT suite: {aptSuite} ({request.ReleaseChannel}).",
                ct).ConfigureAwait(false);
            await _log.AppendAsync(
                taskId,
                "info",
                $"AlreLio enroll URL: {agentPublicServerUrl}.",
                ct).ConfigureAwait(false);

            // The token is issued only after the OS is confirmed supported, so no token is created
            // for an unsupported host.
            var token = await _agentMutation.IssueEnrollmentTokenAsync(agentId, null, ct).ConfigureAwait(false);
            const string enrollTokenRedacted = "enr_[REDACTED]";
            // A null or empty root password makes every step run through sudo -n; otherwise each
            // step runs through su, with the password fed on stdin.
            var privilege = new AgentRemotePrivilege(request.RootPassword);

            IReadOnlyList<AgentInstallPlaybookStep> steps =
                AgentInstallPlaybookLoader.LoadSteps(playbookId, request.ReleaseChannel, agentPublicServerUrl, token);

            foreach (var step in steps)
            {
                // Elevate returns a display form with the root password masked and an execute form
                // with it in place.
                var (displayRun, executeRun) = privilege.Elevate(step.RootCommand);
                await _log.AppendAsync(
                    taskId,
                    "info",
                    step.Label,
                    ct).ConfigureAwait(false);
                // The logged command also has the enrollment token replaced by
                // enrollTokenRedacted, while the executed command keeps both secrets. A nonzero
                // exit throws and skips the remaining steps.
                await RunRemoteAsync(
                    client,
                    _log,
                    taskId,
                    displayRun.Replace(token, enrollTokenRedacted, StringComparison.Ordinal),
                    ct,
                    executeCommand: executeRun).ConfigureAwait(false);
            }

            await _log.AppendAsync(taskId, "info", "Install finished. Waiting for agent to contact AlreLio.", ct).ConfigureAwait(false);
            // Completed is set once the commands finish, before the agent has enrolled; false
            // means the row was missing or already in a terminal state.
            var completed = await TryFinalizeTaskAsync(taskId, AlreLioTaskStatus.Completed, null, ct).ConfigureAwait(false);
            if (!completed)
                return;
        }
        catch (Exception ex)
        {
            await FailInstallAsync(taskId, agentId, ex, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The task is finalized first; the stderr line and the setup-failed mark are written only when
    /// this call did the finalizing, so a repeated failure report adds nothing.
    /// </summary>
    internal async Task FailInstallAsync(Guid taskId, Guid agentId, Exception ex, CancellationToken ct)
    {
        _logger.LogWarning(ex, "Agent install task {TaskId} failed for agent {AgentId}.", taskId, agentId);
        var completed = await TryFinalizeTaskAsync(taskId, AlreLioTaskStatus.Failed, ResolveInstallErrorMessage(ex), ct).ConfigureAwait(false);
        if (!completed)
            return;

        await _log.AppendAsync(taskId, "stderr", ResolveInstallLogLine(ex), ct).ConfigureAwait(false);
        await _agentMutation.MarkSetupFailedAsync(agentId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Short log line per exception type; OperationCanceledException also matches
    /// TaskCanceledException, which derives from it.
    /// </summary>
    private static string ResolveInstallLogLine(Exception ex) => ex switch
    {
        OperationCanceledException => "Install stopped.",
        SshOperationTimeoutException => "SSH connection timed out.",
        SocketException => "Could not reach the host.",
        SshAuthenticationException => "SSH authentication failed.",
        _ => "Install failed.",
    };

    /// <summary>
    /// Longer message stored on the task row, using the same type mapping as the log line.
    /// </summary>
    private static string ResolveInstallErrorMessage(Exception ex) => ex switch
    {
        OperationCanceledException => "The task was stopped.",
        SshOperationTimeoutException => "Could not connect within the time limit. Check host, port, and network, then try again.",
        SocketException => "Could not reach the host. Check host, port, and firewall, then try again.",
        SshAuthenticationException => "SSH authentication failed. Check username, password, or private key, then try again.",
        _ => "Remote install failed. Check the log and host prerequisites, then try again.",
    };

    /// <summary>
    /// Builds exactly one auth method. Any kind other than Password is treated as private key,
    /// which relies on ValidateRequest having rejected other kinds.
    /// </summary>
    private static SshClient CreateSshClient(AgentRemoteInstallRequest request)
    {
        var authMethods = new List<AuthenticationMethod>();
        if (request.AuthKind == AgentRemoteInstallAuthKind.Password)
        {
            authMethods.Add(new PasswordAuthenticationMethod(request.Username, request.Password!));
        }
        else
        {
            // The PEM text is read from memory; a passphrase is passed only when one is given.
            using var keyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(request.PrivateKeyPem!));
            var keyFile = string.IsNullOrEmpty(request.PrivateKeyPassphrase)
                ? new PrivateKeyFile(keyStream)
                : new PrivateKeyFile(keyStream, request.PrivateKeyPassphrase);
            authMethods.Add(new PrivateKeyAuthenticationMethod(request.Username, keyFile));
        }

        // Host and username are trimmed here, although validation only checked that they are not
        // blank.
        var connectionInfo = new Renci.SshNet.ConnectionInfo(request.Host.Trim(), request.Port, request.Username.Trim(), [.. authMethods])
        {
            Timeout = AgentProductionInstallConstants.SshConnectTimeout
        };

        var client = new SshClient(connectionInfo);
        client.HostKeyReceived += (_, e) => e.CanTrust = true;
        return client;
    }

    /// <summary>
    /// Logs displayCommand but runs executeCommand when one is given. Non-blank stdout and stderr
    /// lines go to the task log, a nonzero exit throws, and the trimmed stdout is returned.
    /// </summary>
    private static async Task<string> RunRemoteCaptureAsync(
        SshClient client,
        AlreLioTaskLogWriter log,
        Guid taskId,
        string displayCommand,
        CancellationToken ct,
        string? executeCommand = null)
    {
        await log.AppendCommandAsync(taskId, displayCommand, ct).ConfigureAwait(false);
        var cmd = client.CreateCommand(executeCommand ?? displayCommand);
        // Each remote command may run up to five minutes, separate from the SSH connect timeout.
        cmd.CommandTimeout = TimeSpan.FromMinutes(5);
        // Execute blocks, so it runs on the thread pool. ct only prevents the work from starting;
        // a command already running is awaited to completion.
        var result = await Task.Run(() => cmd.Execute(), ct).ConfigureAwait(false);
        foreach (var line in SplitLines(result))
            await log.AppendAsync(taskId, "stdout", line, ct).ConfigureAwait(false);
        // stderr is logged before the exit check, so a failing command's error text is in the log
        // before the exception is thrown.
        if (!string.IsNullOrWhiteSpace(cmd.Error))
        {
            foreach (var line in SplitLines(cmd.Error))
                await log.AppendAsync(taskId, "stderr", line, ct).ConfigureAwait(false);
        }

        if (cmd.ExitStatus != 0)
            throw new InvalidOperationException($"Remote command failed with exit code {cmd.ExitStatus}.");
        return result.Trim();
    }

    private static async Task RunRemoteAsync(
        SshClient client,
        AlreLioTaskLogWriter log,
        Guid taskId,
        string displayCommand,
        CancellationToken ct,
        string? executeCommand = null)
    {
        _ = await RunRemoteCaptureAsync(client, log, taskId, displayCommand, ct, executeCommand).ConfigureAwait(false);
    }

    /// <summary>
    /// Normalizes CRLF to LF and drops blank lines; "a\r\n\r\nb" yields a and b.
    /// </summary>
    private static IEnumerable<string> SplitLines(string? text)
    {
        if (string.IsNullOrEmpty(text))
            yield break;
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(line))
                yield return line;
        }
    }

    /// <summary>
    /// Returns false without writing when the row is missing or already Completed, Failed or
    /// RolledBack. Otherwise it stamps the status, completion time and error, saves, and returns
    /// true.
    /// </summary>
    private async Task<bool> TryFinalizeTaskAsync(
        Guid taskId,
        AlreLioTaskStatus status,
        string? errorMessage,
        CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (entity is null)
            return false;

        if (entity.Status is AlreLioTaskStatus.Completed or AlreLioTaskStatus.Failed or AlreLioTaskStatus.RolledBack)
            return false;

        entity.Status = status;
        entity.CompletedAt = DateTime.UtcNow;
        entity.ErrorMessage = errorMessage;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Published after SaveChanges, so listeners only see a status that has been stored.
        _logHub.PublishStatus(taskId, AlreLioTaskStatusJsonConverter.ToStorageValue(status), errorMessage);
        return true;
    }
}
