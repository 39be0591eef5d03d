/*
 * Loads a client config file from disk and inlines every file named by an include directive before
 * handing all the lines to ClientConfigParser. Each include line is replaced, in place, by the
 * lines of the files it matches, so directive order follows include order. Every other line keeps
 * its own file path and line number for error messages. One visited set is shared across the whole
 * walk and bounds both repeats and the file count. Environment overrides are applied only after
 * the merged lines have been parsed.
 */
using System.Text;

namespace AlreLio.Shared.Configuration;

public static class ClientConfigLoader
{
    /// <summary>
    /// The root file counts too, so loading the 201st distinct file throws.
    /// </summary>
    private const int MaxIncludedFiles = 200;

    public static ClientConfig Load(string configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath))
        {
            throw new InvalidOperationException("Config path is required.");
        }

        var normalized = Path.GetFullPath(configPath);
        if (!File.Exists(normalized))
        {
            throw new InvalidOperationException($"Config file not found: {normalized}");
        }

        // Full paths are compared ordinally. A file reached a second time by any route throws, not
        // only in a true cycle.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var merged = new List<ClientConfigParser.ConfigLine>();
        LoadFileRecursive(normalized, visited, merged);
        var config = ClientConfigParser.ParseLines(merged);
        config.ApplyEnvironmentOverrides();
        return config;
    }

    private static void LoadFileRecursive(
        string filePath,
        HashSet<string> visited,
        List<ClientConfigParser.ConfigLine> output)
    {
        // This is checked on entry to each file, so a single file can push the total past 100,000
        // before the next include stops the load.
        if (output.Count > 100_000)
        {
            throw new FormatException($"Too many config lines loaded (limit: {MaxIncludedFiles} files).");
        }

        var normalized = Path.GetFullPath(filePath);
        if (!visited.Add(normalized))
        {
            throw new FormatException($"Include cycle detected: {normalized}");
        }

        if (visited.Count > MaxIncludedFiles)
        {
            throw new FormatException($"Too many included config files (limit: {MaxIncludedFiles}).");
        }

        // Include patterns resolve relative to the directory of the file that contains them, not
        // the root file.
        var baseDir = Path.GetDirectoryName(normalized) ?? Directory.GetCurrentDirectory();
        var content = File.ReadAllText(normalized, Encoding.UTF8);
        // Splitting on '\n' leaves any '\r' at the end of each line; the parser's Trim removes it
        // later.
        var lines = content.Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var loc = new ClientConfigParser.ConfigLine(normalized, i + 1, lines[i]);
            var stripped = StripComment(loc.Text).Trim();
            // Blank and comment-only lines are still passed on; the parser skips them.
            if (string.IsNullOrEmpty(stripped))
            {
                output.Add(loc);
                continue;
            }

            var (key, value) = ParseDirective(stripped);
            if (key is not null && key.Equals("include", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var include in ExpandIncludeGlob(baseDir, value))
                {
                    LoadFileRecursive(include, visited, output);
                }

                continue;
            }

            output.Add(loc);
        }
    }

    private static IEnumerable<string> ExpandIncludeGlob(string baseDir, string pattern)
    {
        var trimmed = pattern.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new FormatException("Include directive requires a glob pattern.");
        }

        var dir = Path.GetDirectoryName(trimmed) ?? string.Empty;
        var filePattern = Path.GetFileName(trimmed);
        if (string.IsNullOrWhiteSpace(filePattern))
        {
            throw new FormatException($"Include directive glob is invalid: '{pattern}'.");
        }

        var searchDir = Path.GetFullPath(Path.Combine(baseDir, dir));
        if (!Directory.Exists(searchDir))
        {
            return [];
        }

        // Only the file-name part may hold wildcards, and subdirectories are not searched. Ordinal
        // sorting gives a fixed include order.
        return Directory.EnumerateFiles(searchDir, filePattern, SearchOption.TopDirectoryOnly)
            .OrderBy(static path => path, StringComparer.Ordinal);
    }

    /// <summary>
    /// Same rules as the parser's StripComment, so both agree on where a comment starts before
    /// include detection.
    /// </summary>
    private static string StripComment(string line)
    {
        var inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                inQuote = !inQuote;
            }

            if (line[i] == '#' && !inQuote)
            {
                return line[..i];
            }
        }

        return line;
    }

    private static (string? Key, string Value) ParseDirective(string line)
    {
        var separator = 0;
        while (separator < line.Length && !char.IsWhiteSpace(line[separator]))
        {
            separator++;
        }

        if (separator >= line.Length)
        {
            return (line, string.Empty);
        }

        var key = line[..separator];
        var value = line[separator..].Trim();
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            value = value[1..^1];
        }

        return (key, value);
    }
}
