/*
 * Resolves the application's settings and on-disk directories by parsing the conf file again on
 * every call, then overlaying DNS domains from the repository; nothing is cached. Each path getter
 * calls LoadConfiguration, so each one reads the file and queries the repository again. A
 * directory comes from an explicit conf value first, then from a local-dev root derived from the
 * storage path, then from a base-directory or system default chosen by IsIsolated.
 * EnsureConfigurationFileExists is static and belongs before any loader, because the loaders throw
 * FileNotFoundException when the file is absent.
 */
using AlreLio.Acme;
using AlreLio.Persistence;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Configuration;
using Microsoft.Extensions.Configuration;

namespace AlreLio.Configuration;

/// <summary>
/// Main configuration service for AlreLio.
/// </summary>
public sealed class ConfigurationService : IAcmeStoragePaths, IAlreLioConfigurationService
{
    private IAppConfigRepository _repository;
    private string _configPath;
    private IConfiguration? _hostConfiguration;
    private readonly bool _usesPostgresHydration;

    public ConfigurationService(
        IAppConfigRepository repository,
        string configPath = "/etc/alrelio/alrelio.conf",
        IConfiguration? hostConfiguration = null)
    {
        _repository = repository;
        _configPath = configPath;
        _hostConfiguration = hostConfiguration;
        // Any repository other than EmptyDNSDomainsRepository counts as Postgres-backed; in this
        // class the flag only changes the logging label.
        _usesPostgresHydration = _repository is not EmptyDNSDomainsRepository;
    }

    /// <summary>
    /// Path to the main .conf file (disk source only; DNS domains may also come from the database).
    /// </summary>
    public string ConfigPath => _configPath;

    /// <summary>
    /// Loggable path description for startup diagnostics.
    /// </summary>
    public string ConfigPathForLogging => _usesPostgresHydration
        ? $"{_configPath} + postgres"
        : $"{_configPath} + empty catalogue";

    /// <summary>
    /// An existing file is left untouched; otherwise the first template that exists is copied into
    /// place, so a later candidate is used only when every earlier one is missing.
    /// </summary>
    public static void EnsureConfigurationFileExists(string configPath)
    {
        if (File.Exists(configPath))
        {
            return;
        }

        // A bare file name gives no directory part, so no directory is created and the copy
        // targets the working directory.
        var configDirectoryPath = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrEmpty(configDirectoryPath))
        {
            Directory.CreateDirectory(configDirectoryPath);
        }

        var templateCandidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "alrelio.conf.template"),
            Path.Combine(AppContext.BaseDirectory, "server-config.conf.template"),
            "/etc/alrelio/alrelio.conf.template",
            "/etc/sslcertbot/alrelio.conf.template",
            "/etc/sslcertbot/server-config.conf.template"
        };

        foreach (var templatePath in templateCandidates)
        {
            if (!File.Exists(templatePath))
            {
                continue;
            }

            File.Copy(templatePath, configPath);
            Console.WriteLine($"[INFO] Created configuration file from template: {configPath}");
            return;
        }

        // Reached only when no candidate exists; the message lists every path that was checked.
        throw new FileNotFoundException(
            $"Missing configuration file and no template found. Cannot create {configPath}. " +
            $"Checked: {string.Join(", ", templateCandidates)}.");
    }

    /// <summary>
    /// A relative config path, or one under the app base directory, counts as isolated, e.g. base
    /// "/opt/app/" and config "/opt/app/alrelio.conf".
    /// </summary>
    public bool IsIsolated => !Path.IsPathRooted(_configPath) ||
                              Path.GetFullPath(_configPath).StartsWith(AppContext.BaseDirectory, StringComparison.Ordinal);

    public string GetResolvedStoragePath()
    {
        var config = LoadConfiguration();
        // There is no local-dev branch here because ResolveLocalDevRoot calls this method, so that
        // branch would recurse.
        if (string.IsNullOrEmpty(config.Certificates.StoragePath))
        {
            return IsIsolated
                ? Path.Combine(AppContext.BaseDirectory, "storage")
                : "/var/lib/alrelio";
        }

        return ConfiguredPathResolver.Resolve(config.Certificates.StoragePath, _configPath);
    }

    public string GetResolvedLogsDir()
    {
        var config = LoadConfiguration();
        if (!string.IsNullOrEmpty(config.Certificates.LogsDir))
        {
            return ConfiguredPathResolver.Resolve(config.Certificates.LogsDir, _configPath);
        }

        // Example: storage "/home/u/alrelio/certificates" lies outside /var/lib/alrelio, so the
        // root is "/home/u/alrelio" and logs go to "/home/u/alrelio/logs".
        if (UsesLocalDevPaths())
        {
            return Path.Combine(ResolveLocalDevRoot(), "logs");
        }

        return IsIsolated
            ? Path.Combine(AppContext.BaseDirectory, "logs")
            : "/var/log/alrelio";
    }

    public string GetResolvedAcmeConfigDirectory()
    {
        var config = LoadConfiguration();
        if (!string.IsNullOrEmpty(config.Certificates.AcmeConfigDirectory))
        {
            return ConfiguredPathResolver.Resolve(config.Certificates.AcmeConfigDirectory, _configPath);
        }

        if (UsesLocalDevPaths())
        {
            return Path.Combine(ResolveLocalDevRoot(), "config");
        }

        return IsIsolated
            ? Path.Combine(AppContext.BaseDirectory, "config")
            : "/var/lib/alrelio/config";
    }

    /// <summary>
    /// This is a lazy iterator: each pair is resolved only when it is enumerated, and each
    /// resolution reloads the configuration.
    /// </summary>
    public IEnumerable<(string Path, string Label)> EnumerateAcmeDirectoryPaths()
    {
        var storagePath = GetResolvedStoragePath();
        yield return (storagePath, "certificate storage");
        yield return (GetResolvedAcmeConfigDirectory(), "ACME config");
        yield return (GetResolvedLogsDir(), "ACME logs");
    }

    /// <summary>
    /// Returns true when isolated, or when an explicit storage path lies outside
    /// /var/lib/alrelio. With no storage path set, the system defaults apply.
    /// </summary>
    private bool UsesLocalDevPaths()
    {
        if (IsIsolated)
        {
            return true;
        }

        // When not isolated, the storage path alone decides: empty keeps the system defaults.
        var storagePath = LoadConfiguration().Certificates.StoragePath;
        if (string.IsNullOrWhiteSpace(storagePath))
        {
            return false;
        }

        // Every "~" in the string is replaced, not only a leading one.
        var expanded = storagePath.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.Ordinal);
        if (!Path.IsPathRooted(expanded))
        {
            // A relative storage path cannot match the system root, so it counts as a local-dev
            // path.
            return true;
        }

        var normalized = Path.GetFullPath(expanded);
        // Comparing against the trailing-slash prefix keeps a sibling such as
        // /var/lib/alrelio2 from counting as the system root.
        return !normalized.Equals("/var/lib/alrelio", StringComparison.Ordinal) &&
               !normalized.StartsWith("/var/lib/alrelio/", StringComparison.Ordinal);
    }

    private string ResolveLocalDevRoot()
    {
        var storagePath = GetResolvedStoragePath();
        // Trailing separators are trimmed first so that ".../certificates/" still yields the leaf
        // "certificates".
        var leaf = Path.GetFileName(storagePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.Equals(leaf, "certificates", StringComparison.OrdinalIgnoreCase))
        {
            // A storage directory named certificates makes its parent the shared root, so logs and
            // config sit beside it rather than inside it.
            return Path.GetDirectoryName(storagePath)!;
        }

        return storagePath;
    }

    /// <summary>
    /// Reads the licensing section from the conf file without loading DNS domains from the database.
    /// </summary>
    public LicensingConfig ReadLicensingFromConfFile()
    {
        // Only the conf file is parsed here; the repository is never queried, so licensing can be
        // read without database access.
        if (!File.Exists(_configPath))
        {
            throw new FileNotFoundException("Config not found: " + _configPath);
        }

        return ApacheAlreLioConfParser.ParseFile(_configPath).Licensing;
    }

    public AppConfig LoadConfiguration()
    {
        if (!File.Exists(_configPath))
        {
            throw new FileNotFoundException("Config not found: " + _configPath);
        }

        var config = ApacheAlreLioConfParser.ParseFile(_configPath);
        // The parsed config is changed in place, and its DNS domains are replaced using the key
        // "default".
        _repository.ReplaceDNSDomainsFromDatabase(config, "default");
        return config;
    }

    public void ReloadConfiguration()
    {
        // DNS zone catalogue is read from PostgreSQL on each LoadConfiguration().
    }

    public string GetPublicServerUrl()
    {
        var config = LoadConfiguration();
        // The host configuration may be null; it is passed to the resolver unchanged, together
        // with the web server section from the freshly loaded conf.
        return PublicServerUrlResolver.Resolve(_hostConfiguration, config.WebServer);
    }

    public string GetAgentPublicServerUrl()
    {
        var config = LoadConfiguration();
        return AgentPublicServerUrlResolver.Resolve(_hostConfiguration, config.WebServer);
    }
}
