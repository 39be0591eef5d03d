/*
 * Maps TerminalSessionMode to and from the wire strings "interactive" and "exec", trimming input
 * and matching case-sensitively. Read rejects blank or unknown text with JsonException, Write
 * defers to ToSnake, and TryParse applies Read's matching but returns false instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Terminal;

/// <summary>Serializes <see cref="TerminalSessionMode" /> as snake_case strings for API parity.</summary>
public sealed class TerminalSessionModeJsonConverter : JsonConverter<TerminalSessionMode>
{
    /// <inheritdoc />
    public override TerminalSessionMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null yields null here and fails the blank check below; a non-string token makes
        // GetString throw instead.
        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new JsonException("mode must be interactive or exec.");
        }

        // Only surrounding whitespace is forgiven: " exec " parses, but "Exec" throws.
        return raw.Trim() switch
        {
            "interactive" => TerminalSessionMode.Interactive,
            "exec" => TerminalSessionMode.Exec,
            _ => throw new JsonException("mode must be interactive or exec.")
        };
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, TerminalSessionMode value, JsonSerializerOptions options)
    {
        // An undefined enum value, such as (TerminalSessionMode)99, makes ToSnake throw
        // ArgumentOutOfRangeException.
        writer.WriteStringValue(ToSnake(value));
    }

    /// <summary>Wire string for a mode.</summary>
    public static string ToSnake(TerminalSessionMode value) =>
        value switch
        {
            TerminalSessionMode.Interactive => "interactive",
            TerminalSessionMode.Exec => "exec",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };

    /// <summary>Try parse wire string.</summary>
    public static bool TryParse(string? raw, out TerminalSessionMode value)
    {
        // The out value is always assigned, so a false result leaves callers holding the enum's
        // default.
        value = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        switch (raw.Trim())
        {
            case "interactive":
                value = TerminalSessionMode.Interactive;
                return true;
            case "exec":
                value = TerminalSessionMode.Exec;
                return true;
            default:
                return false;
        }
    }
}
