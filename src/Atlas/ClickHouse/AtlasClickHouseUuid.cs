/*
 * Reads a nullable GUID from a ClickHouse data reader column, accepting whatever form the provider
 * returns, and maps DB null, an unparseable value and Guid.Empty all to null.
 */
using System.Data.Common;
using System.Globalization;

namespace AlreLio.Atlas.ClickHouse;

internal static class AtlasClickHouseUuid
{
    internal static Guid? ReadNullableGuid(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        if (!TryParseGuid(reader.GetValue(ordinal), out var guid))
        {
            return null;
        }

        return guid == Guid.Empty ? null : guid;
    }

    private static bool TryParseGuid(object value, out Guid guid)
    {
        if (value is Guid typed)
        {
            guid = typed;
            return true;
        }

        if (value is string text && Guid.TryParse(text, out var fromText))
        {
            guid = fromText;
            return true;
        }

        // Only a 16-byte array is taken as raw GUID bytes, in the order the .NET Guid(byte[])
        // constructor uses. Arrays of any other length fall through to the string conversion
        // below.
        if (value is byte[] bytes && bytes.Length == 16)
        {
            guid = new Guid(bytes);
            return true;
        }

        var raw = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(raw) && Guid.TryParse(raw, out var parsed))
        {
            guid = parsed;
            return true;
        }

        guid = Guid.Empty;
        return false;
    }
}
