using System.Data.Common;
using System.Globalization;

namespace AlreLio.Atlas.ClickHouse;

/// <summary>
/// Centralized UTC timestamp contracts for Atlas ClickHouse tables.
/// </summary>
public static class AtlasClickHouseTimestamps
{
    /// <summary>
    /// ClickHouse column type for all Atlas timestamp columns.
    /// </summary>
    public const string DateTime64UtcType = "DateTime64(3, 'UTC')";

    /// <summary>
    /// Interprets a .NET <see cref="DateTime"/> read from ClickHouse as Unix instant in UTC.
    /// </summary>
    public static DateTime ReadUtc(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// Writing uses the same rule as reading: the Kind is relabeled as UTC and the ticks are never
    /// converted.
    /// </summary>
    public static DateTime WriteUtc(DateTime value) => ReadUtc(value);

    /// <summary>
    /// Tries DateTimeOffset first and takes its true UTC instant; if the driver cannot give that
    /// type, falls back to GetDateTime, relabeled as UTC.
    /// </summary>
    public static DateTime ReadDateTime64UtcColumn(DbDataReader reader, int ordinal)
    {
        try
        {
            var offset = reader.GetFieldValue<DateTimeOffset>(ordinal);
            return DateTime.SpecifyKind(offset.UtcDateTime, DateTimeKind.Utc);
        }
        catch (InvalidCastException)
        {
            return ReadUtc(reader.GetDateTime(ordinal));
        }
    }

    /// <summary>
    /// ISO 8601 UTC with explicit Z for API contracts and hop correlation JSON.
    /// </summary>
    public static string FormatIsoUtcZ(DateTime value) =>
        ReadUtc(value).ToString(@"yyyy-MM-dd\THH:mm:ss.fff\Z", CultureInfo.InvariantCulture);
}
