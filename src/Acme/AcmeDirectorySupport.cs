/*
 * Creates the directories used for ACME storage and, on Linux, sets them to mode 750 through
 * chmod. NormalizePath expands the tilde and makes the path absolute. EnsureDirectory normalizes
 * the path, creates the directory, and rewraps any creation error with a hint about the config
 * file. It then calls TrySetUnixPermissions, which turns chmod start failures, timeouts, non-zero
 * exits and exceptions into warnings.
 */
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme;

/// <summary>Directory bootstrap for ACME account, challenge, and certificate output paths.</summary>
public static class AcmeDirectorySupport
{
    public static string NormalizePath(string path)
    {
        // Each "~" in the string is replaced, and the result is made absolute against the current
        // directory. For example, "~/certs" with profile /home/svc becomes /home/svc/certs.
        return Path.GetFullPath(path.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.Ordinal));
    }

    public static void EnsureDirectory(string? directoryPath, ILogger logger, string purpose, string configPathForErrors, string logPrefix = "ACME")
    {
        var normalized = NormalizePath(directoryPath!);
        logger.LogInformation("{LogPrefix}: preparing {Purpose} at {DirectoryPath}.", logPrefix, purpose, normalized);
        try
        {
            // Succeeds when the directory already exists, and creates any missing parent
            // directories.
            Directory.CreateDirectory(normalized);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Cannot create {purpose} directory '{normalized}'. " +
                $"Set a writable <Certificates> StoragePath in {configPathForErrors}.",
                ex);
        }

        // Only the final directory gets mode 750; parent directories created above keep their
        // default mode.
        TrySetUnixPermissions(normalized, logger, purpose, logPrefix);
        logger.LogInformation("{LogPrefix}: {Purpose} ready at {DirectoryPath}.", logPrefix, purpose, normalized);
    }

    /// <summary>
    /// <c>chmod 750</c> with a short timeout and stderr capture.
    /// </summary>
    public static void TrySetUnixPermissions(string directoryPath, ILogger logger, string purpose, string logPrefix = "ACME")
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "chmod",
                ArgumentList = { "750", directoryPath },
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });

            if (proc is null)
            {
                logger.LogWarning("{LogPrefix}: could not start chmod for {Purpose} at {DirectoryPath}.", logPrefix, purpose, directoryPath);
                return;
            }

            // Waits at most five seconds so a stuck chmod cannot block startup.
            if (!proc.WaitForExit(TimeSpan.FromSeconds(5)))
            {
                try
                {
                    // The kill can fail if the process has exited in the meantime, so that error
                    // is ignored.
                    proc.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                logger.LogWarning("{LogPrefix}: chmod timed out after 5s for {Purpose} at {DirectoryPath}.", logPrefix, purpose, directoryPath);
                return;
            }

            if (proc.ExitCode != 0)
            {
                // Stderr is read only after the process has exited, and only for a non-zero exit
                // code.
                var stderr = proc.StandardError.ReadToEnd();
                logger.LogWarning(
                    "{LogPrefix}: chmod exited {ExitCode} for {Purpose} at {DirectoryPath}: {Stderr}",
                    logPrefix,
                    proc.ExitCode,
                    purpose,
                    directoryPath,
                    string.IsNullOrWhiteSpace(stderr) ? "(no stderr)" : stderr.Trim());
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{LogPrefix}: chmod failed for {Purpose} at {DirectoryPath}; continuing.", logPrefix, purpose, directoryPath);
        }
    }
}
