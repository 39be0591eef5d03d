/*
 * Turns one approved record mutation into an nsupdate script and runs the BIND nsupdate tool with
 * it. ApplyAsync accepts only the Bind and Rfc2136 providers, checks the server address, splits
 * the combined TSIG credential, normalizes zone, owner and type, and rejects line breaks. It then
 * builds a script of server, zone, one or two update lines and send. RunNsupdate writes the key
 * command and the script to stdin, waits up to 120 seconds, and maps the exit code, timeout and
 * exceptions to a DNSRecordPushResult. All work runs synchronously on the caller's thread, and
 * cancellation surfaces as a thrown OperationCanceledException instead of a result.
 */
using System.Diagnostics;
using System.Text;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Diagnostics;
using Microsoft.Extensions.Logging;

namespace AlreLio.DNS.Push;

/// <summary>
/// Pushes RFC 2136 dynamic updates by launching the BIND utility <c>nsupdate</c>.
/// TSIG material is passed on stdin as a <c>key algorithm:keyName base64Secret</c> line only — never write secrets to stdout/stderr breadcrumbs.
/// </summary>
public sealed class NsupdateDNSRecordPusher : IDNSRecordPushApplier
{
    /// <summary>
    /// Used only inside RunNsupdate, for warnings on failed runs and a debug entry when a timed-out
    /// process cannot be killed.
    /// </summary>
    private readonly ILogger<NsupdateDNSRecordPusher> logger;

    /// <summary>
    /// Creates the pusher with the logger used for process diagnostics.
    /// </summary>
    public NsupdateDNSRecordPusher(ILogger<NsupdateDNSRecordPusher> logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    public Task<DNSRecordPushResult> ApplyAsync(
        DNSZonePushOperationContext context,
        CancellationToken cancellationToken)
    {
        // Only these two provider types reach nsupdate; any other value falls to the default
        // branch and returns a non-OK result without starting a process.
        switch (context.ProviderType)
        {
            case DNSProviderType.Bind:
            case DNSProviderType.Rfc2136:
            {
                if (string.IsNullOrWhiteSpace(context.ServerHostOrIp))
                {
                    return Task.FromResult(new DNSRecordPushResult(
                        false,
                        "DNS server address is not configured."));
                }

                // A blank credential, or one TrySplitCombined cannot split into a key name and
                // secret, ends the push here, before any process is started.
                if (string.IsNullOrWhiteSpace(context.PlaintextCredential)
                    || !DNSProviderTsigCredential.TrySplitCombined(
                        context.PlaintextCredential!,
                        out var keyName,
                        out var base64Secret))
                {
                    return Task.FromResult(new DNSRecordPushResult(
                        false,
                        "TSIG credential is missing or not in keyName:base64Secret form; cannot run nsupdate."));
                }

                // A missing algorithm defaults to hmac-sha256; a supplied one is only trimmed.
                var algorithmTrim = string.IsNullOrWhiteSpace(context.TsigAlgorithm)
                    ? "hmac-sha256"
                    : context.TsigAlgorithm!.Trim();

                // Trims whitespace and trailing dots so the zone line and FormatOwnerFqdn both get
                // the bare apex, e.g. " example.com. " becomes "example.com".
                var zoneApex = context.ZoneDNSName.Trim().TrimEnd('.');
                var ownerFqdn = FormatOwnerFqdn(context.RrsetLabel, zoneApex);
                var normalizedType = (context.RrsetType ?? "").Trim().ToUpperInvariant();
                // With no requested TTL, 300 seconds is used for adds and as the last fallback for
                // deletes.
                var ttl = context.TtlSeconds ?? 300;

                // Every field becomes part of one script line, and a CR or LF would start an extra
                // nsupdate command, so any such character rejects the whole push.
                if (ContainsLineBreak(context.ServerHostOrIp)
                    || ContainsLineBreak(keyName)
                    || ContainsLineBreak(base64Secret)
                    || ContainsLineBreak(zoneApex)
                    || ContainsLineBreak(ownerFqdn)
                    || ContainsLineBreak(normalizedType)
                    || ContainsLineBreak(context.ValueContent))
                {
                    return Task.FromResult(new DNSRecordPushResult(
                        false,
                        "DNS update fields must not contain line breaks."));
                }

                var script = new StringBuilder();
                script.AppendLine($"server {context.ServerHostOrIp!.Trim()}");
                script.AppendLine($"zone {zoneApex}");
                script.AppendLine();

                switch (context.OpType)
                {
                    case DNSZoneApplyOpType.Add:
                        script.AppendLine(BuildAddLine(ownerFqdn, ttl, normalizedType, context.ValueContent!));
                        break;

                    case DNSZoneApplyOpType.Remove:
                        // A remove uses the observed TTL when known, otherwise the requested TTL,
                        // otherwise 300.
                        var delTtl = context.PreviousTtlSeconds ?? ttl;
                        script.AppendLine(BuildDeleteLine(ownerFqdn, delTtl, normalizedType, context.ValueContent!));
                        break;

                    case DNSZoneApplyOpType.UpdateTtl:
                        // Without the old TTL the delete line cannot be written, so the push fails
                        // before any process starts.
                        if (context.PreviousTtlSeconds is null)
                        {
                            return Task.FromResult(new DNSRecordPushResult(
                                false,
                                "TTL update push requires the previous observed TTL (missing from decision pre-image)."));
                        }

                        script.AppendLine(BuildDeleteLine(
                            ownerFqdn,
                            context.PreviousTtlSeconds.Value,
                            normalizedType,
                            context.ValueContent!));
                        script.AppendLine(BuildAddLine(ownerFqdn, ttl, normalizedType, context.ValueContent!));
                        break;

                    default:
                        return Task.FromResult(new DNSRecordPushResult(
                            false,
                            $"Unknown apply op type \"{context.OpType}\" for nsupdate."));
                }

                script.AppendLine("send");

                var scriptText = script.ToString();
                // The key value is algorithm:keyName base64Secret, e.g. "hmac-sha256:k1 QUJD"; it
                // goes to the process stdin as a key command and is never logged.
                var tsigKeySpec = $"{algorithmTrim}:{keyName} {base64Secret}";

                // The returned Task is already completed; the caller blocks for as long as
                // nsupdate runs, up to 120 seconds.
                return Task.FromResult(RunNsupdate(scriptText, tsigKeySpec, cancellationToken));
            }

            default:
                return Task.FromResult(new DNSRecordPushResult(
                    false,
                    $"Provider type \"{context.ProviderType}\" is not supported for transactional zone push (nsupdate)."));
        }
    }

    private static bool ContainsLineBreak(string? value)
    {
        // Checks only CR and LF; null counts as having no line break.
        return value is not null && value.IndexOfAny(new[] { '\r', '\n' }) >= 0;
    }

    private DNSRecordPushResult RunNsupdate(string script, string tsigKeySpec, CancellationToken ct)
    {
        try
        {
            // nsupdate reads the TSIG key command and the update script from stdin, so the secret
            // never appears in the process argument list.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "nsupdate",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                },
            };

            if (!process.Start())
            {
                return new DNSRecordPushResult(false, "Could not start nsupdate process.");
            }

            // If the token fires after start, the process tree is killed; errors from Kill, such
            // as the process having already exited, are ignored. The registration is disposed when
            // the method returns.
            using var cancelRegistration = ct.Register(() =>
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception)
                {
                }
            });

            // The key command comes before the script so the update is signed; closing stdin
            // afterwards marks the end of input so nsupdate can run and exit.
            process.StandardInput.WriteLine("key " + tsigKeySpec);
            process.StandardInput.Write(script);
            process.StandardInput.Close();

            // Both streams are read concurrently while waiting, so the 120-second limit below
            // applies regardless of output.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // On timeout the process is killed, a kill failure is only logged at debug level, and
            // a non-OK result is returned.
            if (!process.WaitForExit(120_000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception killEx)
                {
                    logger.LogDebug(killEx, "Failed to kill timed-out nsupdate process.");
                }

                return new DNSRecordPushResult(false, "nsupdate timed out after 120 seconds.");
            }

            // A cancel-triggered kill makes the process exit, so this check turns that exit into
            // cancellation instead of a failed exit code.
            ct.ThrowIfCancellationRequested();
            var stdout = stdoutTask.GetAwaiter().GetResult();
            var stderr = stderrTask.GetAwaiter().GetResult();

            if (process.ExitCode != 0)
            {
                // Prefers stderr and falls back to stdout; the full text goes to the log, while
                // the result carries a trimmed copy or "no stderr" when both are empty.
                var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                logger.LogWarning("nsupdate exited with code {Code}: {Detail}", process.ExitCode, detail);
                var detailOneLine = detail.Trim();
                var safe = detailOneLine.Length > 0 ? detailOneLine : "no stderr";
                return new DNSRecordPushResult(false, $"nsupdate failed (exit {process.ExitCode}): {safe}");
            }

            return new DNSRecordPushResult(true, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; because ApplyAsync is not async, it is thrown
            // directly from the ApplyAsync call.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as nsupdate not being found when Process.Start runs, is
            // logged in detail but reported with only a generic message.
            logger.LogWarning("nsupdate execution failed: {Detail}", OperatorLogDiagnostics.DescribeFailure(ex));
            return new DNSRecordPushResult(false, "nsupdate failed.");
        }
    }

    internal static string FormatOwnerFqdn(string rrsetLabel, string zoneWithoutTrailingDot)
    {
        var zone = zoneWithoutTrailingDot.Trim().TrimEnd('.');
        var labelTrim = (rrsetLabel ?? "").Trim().TrimEnd('.');

        if (labelTrim.Length == 0 || labelTrim == "@")
        {
            return zone + ".";
        }

        if (labelTrim.Equals(zone, StringComparison.OrdinalIgnoreCase))
        {
            return zone + ".";
        }

        if (labelTrim.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
        {
            return labelTrim + ".";
        }

        return labelTrim + "." + zone + ".";
    }

    private static string BuildAddLine(string ownerFqdn, int ttl, string type, string content)
    {
        var body = EscapeForNsupdateData(type, content);
        return $"update add {ownerFqdn} {ttl} IN {type} {body}";
    }

    private static string BuildDeleteLine(string ownerFqdn, int ttl, string type, string content)
    {
        var body = EscapeForNsupdateData(type, content);
        return $"update delete {ownerFqdn} {ttl} IN {type} {body}";
    }

    /// <summary>
    /// For TXT, one surrounding quote pair is removed, backslashes are doubled before quotes are
    /// escaped so added escapes are not doubled again, and the result is requoted; e.g. say "hi"
    /// becomes "say \"hi\"". Other types are only trimmed.
    /// </summary>
    private static string EscapeForNsupdateData(string type, string content)
    {
        var normalizedType = (type ?? "").Trim().ToUpperInvariant();
        var raw = content ?? "";

        if (normalizedType == "TXT")
        {
            var inner = raw.Trim();
            if (inner.Length >= 2 && inner[0] == '"' && inner[^1] == '"')
            {
                inner = inner[1..^1];
            }

            var escaped = inner.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("\"", "\\\"", StringComparison.Ordinal);
            return "\"" + escaped + "\"";
        }

        return raw.Trim();
    }
}
