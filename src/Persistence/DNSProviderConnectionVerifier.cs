/*
 * Checks a DNS provider's settings by contacting it. The AXFR check delegates to the shared
 * fetcher and throws when the fetch is not Ok. The RNDC status check and zone creation both go
 * through RunRndcAsync. That method writes the TSIG key to a private temp file and runs rndc with
 * an argument list. It waits at most 30 seconds and kills the process on timeout. A non-zero exit
 * becomes an ArgumentException carrying rndc's output. The key file is deleted on every path.
 */
using System.Diagnostics;
using System.Text;
using AlreLio.Background;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.Logging;

namespace AlreLio.Persistence;

/// <summary>
/// Proves provider reachability before anything is stored: AXFR through <see cref="DNSAxfrRecordsFetcher"/>,
/// RNDC through the BIND utility <c>rndc</c>. Every failure is an <see cref="ArgumentException"/>,
/// which the callers turn into a validation error (or, on attach, into an RNDC zone creation).
/// </summary>
public sealed class DNSProviderConnectionVerifier(ILogger<DNSProviderConnectionVerifier> logger)
    : IDNSProviderConnectionVerifier
{
    /// <summary>
    /// Bounds only the wait for rndc to exit. It is linked with the caller's token, so whichever
    /// fires first ends the wait.
    /// </summary>
    private static readonly TimeSpan RndcTimeout = TimeSpan.FromSeconds(30);

    public async Task VerifyAxfrAsync(
        string zoneDNSName,
        DNSProviderType providerType,
        string serverAddress,
        string tsigAlgorithm,
        string plaintextCredential,
        CancellationToken cancellationToken = default)
    {
        var fetch = await DNSAxfrRecordsFetcher.FetchAsync(
            zoneDNSName,
            serverAddress,
            tsigAlgorithm,
            plaintextCredential,
            logger,
            cancellationToken).ConfigureAwait(false);

        // The fetcher's own failure reason is kept in the message so the caller's validation error
        // shows why the transfer failed.
        if (!fetch.Ok)
            throw new ArgumentException(
                $"{providerType} zone transfer of \"{zoneDNSName}\" from {serverAddress} failed: {fetch.FailureReason}");
    }

    /// <summary>
    /// "status" changes nothing on the server, yet it still needs a working key and a reachable
    /// control channel.
    /// </summary>
    public Task VerifyRndcAsync(
        DNSProviderType providerType,
        string serverAddress,
        int port,
        string tsigKeyName,
        string secretBase64,
        string tsigAlgorithm,
        CancellationToken cancellationToken = default)
    {
        // Rejected before any temp file is written or any process is started.
        RequireBind(providerType);
        return RunRndcAsync(serverAddress, port, tsigKeyName, secretBase64, tsigAlgorithm, ["status"], cancellationToken);
    }

    public Task CreateZoneWithRndcAsync(
        string zoneDNSName,
        DNSProviderType providerType,
        string serverAddress,
        int port,
        string tsigKeyName,
        string secretBase64,
        string tsigAlgorithm,
        CancellationToken cancellationToken = default)
    {
        RequireBind(providerType);
        // " example.com. " becomes "example.com", which also names the zone file "example.com.db"
        // in the statement below.
        var zone = zoneDNSName.Trim().TrimEnd('.');
        var keyName = tsigKeyName.Trim();
        // Both names go into the zone statement that named parses, so only DNS name characters
        // are let through.
        if (!IsPlainDNSName(zone) || !IsPlainDNSName(keyName))
            throw new ArgumentException("Zone and TSIG key names must be plain DNS names for RNDC addzone.");

        // A primary zone updated and transferred with the provider's TSIG key, the same key the
        // nsupdate push and the AXFR read use.
        var config = $"{{ type primary; file \"{zone}.db\"; allow-update {{ key \"{keyName}\"; }}; allow-transfer {{ key \"{keyName}\"; }}; }};";
        // The trimmed key name is passed on, so the same name appears in the zone statement, the
        // key file and the -y argument.
        return RunRndcAsync(serverAddress, port, keyName, secretBase64, tsigAlgorithm, ["addzone", zone, config], cancellationToken);
    }

    private static void RequireBind(DNSProviderType providerType)
    {
        if (providerType != DNSProviderType.Bind)
            throw new ArgumentException($"RNDC is only supported for Bind providers, not {providerType}.");
    }

    /// <summary>
    /// The check covers ASCII letters, digits, dot, hyphen and underscore only. An empty string, a
    /// space, a quote, a brace or a semicolon fails it, so "a;b" is rejected.
    /// </summary>
    private static bool IsPlainDNSName(string name) =>
        name.Length > 0 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_');

    /// <summary>
    /// rndc reads its key from a file only, so the key is written to a file readable by this user
    /// alone and deleted afterwards; the secret never reaches argv or the log.
    /// </summary>
    private async Task RunRndcAsync(
        string serverAddress,
        int port,
        string keyName,
        string secretBase64,
        string? tsigAlgorithm,
        string[] command,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(serverAddress))
            throw new ArgumentException("RNDC requires ServerAddress.");

        // When no algorithm is given, hmac-sha256 is written into the key file.
        var algorithm = string.IsNullOrWhiteSpace(tsigAlgorithm) ? "hmac-sha256" : tsigAlgorithm.Trim();
        // A GUID makes the name unique. CreateNew below fails rather than overwriting if the path
        // already exists.
        var keyFile = Path.Combine(Path.GetTempPath(), $"alrelio-rndc-{Guid.NewGuid():N}.key");
        try
        {
            // The key name and secret are trimmed the same way as the arguments, so the -y name
            // matches the key statement in this file.
            var keyText = $"key \"{keyName.Trim()}\" {{ algorithm {algorithm}; secret \"{secretBase64.Trim()}\"; }};\n";
            // On Unix the file is created as 0600 at open time, so there is no window with wider
            // permissions. On Windows the default permissions apply.
            await using (var stream = new FileStream(keyFile, new FileStreamOptions
                         {
                             Mode = FileMode.CreateNew,
                             Access = FileAccess.Write,
                             UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
                         }))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(keyText), ct).ConfigureAwait(false);
            }

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "rndc",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                },
            };
            // ArgumentList passes each item as one argument without shell parsing. The addzone
            // config, with its spaces and quotes, therefore arrives as a single argument after the
            // zone name.
            foreach (var arg in new[] { "-k", keyFile, "-s", serverAddress.Trim(), "-p", port.ToString(), "-y", keyName.Trim() }.Concat(command))
                process.StartInfo.ArgumentList.Add(arg);

            try
            {
                // Typically this fails when rndc is not installed or not on the PATH.
                process.Start();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not start rndc.");
                // A failed start becomes an ArgumentException, like every other failure here, so
                // callers need only one catch.
                throw new ArgumentException("Could not start rndc.", ex);
            }

            // Both pipes are drained while waiting. A full output buffer could otherwise stall
            // rndc until the timeout.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RndcTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // Killing the whole tree also ends any helper process rndc may have spawned.
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception killEx)
                {
                    logger.LogDebug(killEx, "Failed to kill timed-out rndc process.");
                }

                // If the caller cancelled, the OperationCanceledException propagates. Only the
                // 30-second timeout becomes an ArgumentException.
                ct.ThrowIfCancellationRequested();
                throw new ArgumentException($"rndc {command[0]} timed out after {RndcTimeout.TotalSeconds:0} seconds.");
            }

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                // Stderr is preferred. Stdout is used when stderr is blank, and "no stderr" is
                // shown when both are empty.
                var detail = (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim();
                logger.LogWarning("rndc {Command} against {Server}:{Port} exited with code {Code}: {Detail}",
                    command[0], serverAddress, port, process.ExitCode, detail);
                throw new ArgumentException(
                    $"rndc {command[0]} failed (exit {process.ExitCode}): {(detail.Length > 0 ? detail : "no stderr")}");
            }
        }
        finally
        {
            try
            {
                // This runs after success, timeout, start failure and exit errors alike. A delete
                // failure is only logged, so it never hides the exception already in flight.
                File.Delete(keyFile);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not delete the temporary rndc key file.");
            }
        }
    }
}
