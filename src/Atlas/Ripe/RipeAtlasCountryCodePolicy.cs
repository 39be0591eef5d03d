/*
 * Validates and normalises two-letter country codes, from single values or comma-separated lists.
 * A code is checked only by its length and ASCII letters, not against any list of countries.
 */
namespace AlreLio.Atlas.Ripe;

public static class RipeAtlasCountryCodePolicy
{
    /// <summary>Returns true when the value is a two-letter ISO-style code usable for country targeting.</summary>
    public static bool IsRecognised(string? countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return false;
        }

        var trimmed = countryCode.Trim();
        if (trimmed.Length != 2)
        {
            return false;
        }

        // For example, " de " trims to "de" and passes, while "D1" and "DEU" fail.
        return char.IsAsciiLetter(trimmed[0]) && char.IsAsciiLetter(trimmed[1]);
    }

    /// <summary>Normalises to uppercase when recognised; otherwise null.</summary>
    public static string? Normalize(string? countryCode)
    {
        if (!IsRecognised(countryCode))
        {
            return null;
        }

        return countryCode!.Trim().ToUpperInvariant();
    }

    public static IReadOnlyList<string> ListRecognisedFromCsv(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return [];
        }

        // For example, "de, FR,,x,DE" splits to de, FR, x, DE. The x is dropped and the rest
        // become DE, FR, DE, which Distinct reduces to DE and FR.
        return csv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalize)
            .Where(static c => c is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns an empty string when the input is blank or nothing in it is recognised.
    /// </summary>
    public static string? JoinRecognisedFromCsv(string? csv)
        => string.Join(',', ListRecognisedFromCsv(csv));
}
