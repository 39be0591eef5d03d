/*
 * Turns raw WHOIS text into a case-insensitive key/value map that the per-TLD parsers query by
 * label. It also reads status and expiry values out of that map and walks replies that group lines
 * under headings. Values repeated under one key are joined with "; ", and the status reader splits
 * them apart again.
 */
using System.Globalization;

namespace AlreLio.DomainRegistration.Registry.Whois;

internal static partial class WhoisKeyValueHelper
{
    public static Dictionary<string, string> ParseKeyValues(string rawText)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone leaves any trailing '\r' on a line; the Trim below removes it.
        var lines = rawText.Split('\n');
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('%') || trimmed.StartsWith('#'))
            {
                continue;
            }

            // Only the first colon splits, so "Registrar: Foo: Bar" gives key "Registrar" and
            // value "Foo: Bar". A line with no colon, or one that starts with a colon, is skipped.
            var separator = trimmed.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            var key = trimmed[..separator].Trim();
            var value = trimmed[(separator + 1)..].Trim();
            if (key.Length == 0)
            {
                continue;
            }

            // A repeated key is joined, so two Status lines "ok" and "locked" become "ok; locked".
            if (dict.TryGetValue(key, out var existing))
            {
                dict[key] = existing + "; " + value;
            }
            else
            {
                dict[key] = value;
            }
        }

        return dict;
    }

    public static DateTime? ParseExpiry(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Each pattern must match the whole string. The order matters only where one value could
        // fit two patterns.
        string[] formats =
        [
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy.MM.dd",
            "dd-MM-yyyy",
            "dd.MM.yyyy",
            "yyyy/MM/dd",
            "dd-MMM-yyyy",
            "dd MMM yyyy"
        ];

        // The exact formats run first, and the general parse only catches what they reject. A value
        // with no zone is read as UTC.
        DateTime parsed;
        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
            {
                // With AdjustToUniversal the result is already of Utc kind, so this call leaves
                // the value unchanged.
                return parsed.ToUniversalTime();
            }
        }

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
        {
            return parsed.ToUniversalTime();
        }

        // An unparseable value yields null instead of throwing, so callers using ??= keep their
        // earlier value.
        return null;
    }

    /// <summary>
    /// Keys are tried in the order given and the first non-blank value wins. A label that is
    /// present but blank therefore falls through to the next key.
    /// </summary>
    public static string? FirstValue(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (map.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Every key that contains "status", such as "Domain Status", contributes. Joined values are
    /// split back on ';', with blank entries removed and each entry trimmed.
    /// </summary>
    public static IEnumerable<string> StatusValues(Dictionary<string, string> map)
    {
        foreach (var key in map.Keys)
        {
            if (!key.Contains("status", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var value in map[key].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// A heading starts with a letter and holds only letters, spaces, hyphens and slashes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z][A-Za-z \-/]*$")]
    private static partial System.Text.RegularExpressions.Regex SectionHeaderRegex();

    /// <summary>
    /// Each heading line without a colon becomes the section for the lines after it, until the next
    /// heading. Lines before any heading get an empty section. A bare value line such as "ok" also
    /// counts as a heading.
    /// </summary>
    public static IEnumerable<(string Section, string Line)> EnumerateSectionLines(string rawText)
    {
        string? currentSection = null;
        foreach (var originalLine in rawText.Split('\n'))
        {
            var line = originalLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (SectionHeaderRegex().IsMatch(line) && !line.Contains(':'))
            {
                currentSection = line.TrimEnd(':').Trim();
                continue;
            }

            yield return (currentSection ?? string.Empty, line);
        }
    }
}
