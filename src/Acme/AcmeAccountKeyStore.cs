/*
 * Loads or creates the ACME account key pair and the saved account URL. Staging and production
 * each get their own copy under acme-accounts/staging or acme-accounts/production in the resolved
 * ACME config directory. LoadOrCreateAsync first ensures that folder exists, then reads the PEM
 * key or generates and writes a new one, then reads account.json if it is present.
 * SaveAccountUrlAsync writes the same account.json that LoadOrCreateAsync reads, so a registered
 * account URL is returned on later loads.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using AlreLio.Acme.Protocol;
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme;

/// <summary>Persists the ACME account key pair and optional account URL under the configured certificate storage root.</summary>
public sealed class AcmeAccountKeyStore(IAcmeStoragePaths paths, ILogger<AcmeAccountKeyStore> logger)
{
    public async Task<(AcmeAccountKey Key, string? AccountUrl)> LoadOrCreateAsync(bool useStaging, CancellationToken cancellationToken = default)
    {
        var keyPath = GetAccountKeyPath(useStaging);
        // Both files sit in the same folder, so creating the key file's directory below also
        // covers the metadata file.
        var metaPath = GetAccountMetadataPath(useStaging, paths);
        AcmeDirectorySupport.EnsureDirectory(Path.GetDirectoryName(keyPath), logger, $"ACME account ({(useStaging ? "staging" : "production")})", paths.ConfigPathForLogging, "ACME account");

        AcmeAccountKey key;
        // An existing key file is always reused; a new key is generated only when the file is
        // absent.
        if (File.Exists(keyPath))
        {
            var pem = await File.ReadAllTextAsync(keyPath, cancellationToken).ConfigureAwait(false);
            key = AcmeAccountKey.FromPem(pem);
            logger.LogInformation("Loaded ACME account key from {Path}.", keyPath);
        }
        else
        {
            key = AcmeAccountKey.Generate();
            // On Unix the key file is created with owner-only permissions from the start.
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Options = FileOptions.Asynchronous };
            if (!OperatingSystem.IsWindows())
            {
                // UnixCreateMode only takes effect when the file is newly created, which is always
                // the case in this branch.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            await using (var stream = new FileStream(keyPath, options))
            await using (var writer = new StreamWriter(stream))
            {
                // The writer and stream are disposed at the end of this block, so the PEM is
                // flushed and closed before chmod runs.
                await writer.WriteAsync(key.ToPem().AsMemory(), cancellationToken).ConfigureAwait(false);
            }

            if (OperatingSystem.IsLinux())
            {
                // chmod runs only on Linux and reaffirms the owner-only mode set at creation; its
                // exit code is not checked.
                await SetPrivateKeyPermissionsAsync(keyPath, cancellationToken).ConfigureAwait(false);
            }

            logger.LogInformation("Created new ACME account key at {Path}.", keyPath);
        }

        // Stays null when account.json is missing, holds no URL, or the URL is blank, so the
        // caller gets no account URL.
        string? accountUrl = null;
        if (File.Exists(metaPath))
        {
            var json = await File.ReadAllTextAsync(metaPath, cancellationToken).ConfigureAwait(false);
            var meta = JsonSerializer.Deserialize(json, AcmeJsonSerializerContext.Default.AcmeAccountMetadataFile);
            if (!string.IsNullOrWhiteSpace(meta?.AccountUrl))
            {
                accountUrl = meta.AccountUrl.Trim();
            }
        }

        return (key, accountUrl);
    }

    public async Task SaveAccountUrlAsync(bool useStaging, string accountUrl, CancellationToken cancellationToken = default)
    {
        var meta = new AcmeAccountMetadataFile { AccountUrl = accountUrl.Trim() };
        var metaPath = GetAccountMetadataPath(useStaging, paths);
        // Replaces any earlier account.json. The folder must already exist, which
        // LoadOrCreateAsync arranges; otherwise the write throws DirectoryNotFoundException.
        await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(meta, AcmeJsonSerializerContext.Default.AcmeAccountMetadataFile), cancellationToken).ConfigureAwait(false);
    }

    public string GetAccountKeyPath(bool useStaging)
    {
        var root = paths.GetResolvedAcmeConfigDirectory();
        var subdir = useStaging ? "staging" : "production";
        // For example, root /srv/acme with useStaging true gives
        // /srv/acme/acme-accounts/staging/account.key.pem.
        return Path.Combine(root, "acme-accounts", subdir, "account.key.pem");
    }

    private static string GetAccountMetadataPath(bool useStaging, IAcmeStoragePaths paths)
    {
        var root = paths.GetResolvedAcmeConfigDirectory();
        var subdir = useStaging ? "staging" : "production";
        return Path.Combine(root, "acme-accounts", subdir, "account.json");
    }

    private static async Task SetPrivateKeyPermissionsAsync(string path, CancellationToken cancellationToken)
    {
        using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "chmod",
            ArgumentList = { "600", path },
            UseShellExecute = false,
        });
        // Process.Start can return null; in that case nothing is awaited and the method returns
        // quietly.
        if (proc is not null)
        {
            await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
