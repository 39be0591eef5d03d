/*
 * Turns .NET values into inline ClickHouse SQL literal text. Nullable inputs that are null become
 * the bare keyword NULL, and numbers are formatted with the invariant culture, so the decimal
 * point is always a dot. GUIDs use the hyphenated D format in single quotes, timestamps are
 * single-quoted, and strings are quoted after backslash-escaping quotes and backslashes.
 */
using System.Globalization;
using System.Text;

namespace AlreLio.Atlas.ClickHouse;

/// <summary>Inline SQL literals for ClickHouse <c>HTTP</c> DDL where parameters are not supported.</summary>
internal static class AtlasClickHouseSqlLiterals
{
    internal static string Uuid(Guid value) => $"'{value:D}'";

    internal static string NullableUuid(Guid? value) => value is null ? "NULL" : Uuid(value.Value);

    internal static string StringLiteral(string? value)
    {
        if (value is null)
        {
            return "NULL";
        }

        return $"'{EscapeString(value)}'";
    }

    internal static string NullableFloat64(double? value) =>
        value is null ? "NULL" : value.Value.ToString(CultureInfo.InvariantCulture);

    internal static string NullableInt32(int? value) =>
        value is null ? "NULL" : value.Value.ToString(CultureInfo.InvariantCulture);

    internal static string DateTime64Utc(DateTime value)
    {
        var utc = AtlasClickHouseTimestamps.WriteUtc(value);
        // WriteUtc only relabels the Kind as UTC without converting the clock value, and the
        // format keeps three fractional digits, so a value at 14:30:05.1234 is written with the
        // time part 14:30:05.123.
        return $"'{utc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}'";
    }

    private static string EscapeString(string value)
    {
        if (!value.Contains('\\', StringComparison.Ordinal) && !value.Contains('\'', StringComparison.Ordinal))
        {
            return value;
        }

        var sb = new StringBuilder(value.Length);
        // Each quote or backslash gets a backslash in front of it: O'Neil becomes O\'Neil, and a
        // lone backslash becomes two backslashes.
        foreach (var ch in value)
        {
            if (ch is '\'' or '\\')
            {
                sb.Append('\\');
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }
}
