/*
 * Resolves a configured path to an absolute one. A leading '~' becomes the user profile directory,
 * rooted paths are normalized as given, and relative paths are taken from the config file's
 * directory. Example: certs/id.pem in /etc/app/client.conf becomes /etc/app/certs/id.pem.
 */
namespace AlreLio.Shared.Configuration;

public static class ConfiguredPathResolver
{
    public static string Resolve(string configuredPath, string configFilePath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            throw new ArgumentException("configuredPath is required.", nameof(configuredPath));
        }

        if (string.IsNullOrWhiteSpace(configFilePath))
        {
            throw new ArgumentException("configFilePath is required.", nameof(configFilePath));
        }

        var trimmed = configuredPath.Trim();
        if (trimmed.StartsWith('~'))
        {
            trimmed = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + trimmed[1..];
        }

        if (Path.IsPathRooted(trimmed))
        {
            return Path.GetFullPath(trimmed);
        }

        var configDir = Path.GetDirectoryName(Path.GetFullPath(configFilePath))
            ?? AppContext.BaseDirectory;
        return Path.GetFullPath(Path.Combine(configDir, trimmed));
    }
}
