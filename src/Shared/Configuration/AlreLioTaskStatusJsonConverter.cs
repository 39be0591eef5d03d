/*
 * Converts AlreLioTaskStatus between the enum and lowercase strings, both for System.Text.Json and
 * for plain storage text. Read and TryParse share the same trimmed, case-insensitive vocabulary.
 * On an unknown word, Read throws JsonException while TryParse returns false. Write and
 * ToStorageValue emit the same canonical strings, so a value read as "rolledback" is written back
 * as "rolled_back".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Maps AlreLioTaskStatus to and from lowercase snake_case strings, and accepts "rolledback"
/// as well when reading.
/// </summary>
public sealed class AlreLioTaskStatusJsonConverter : JsonConverter<AlreLioTaskStatus>
{
    public override AlreLioTaskStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null token, so null, empty and whitespace-only strings
        // all fall to the Pending default below instead of failing.
        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return AlreLioTaskStatus.Pending;
        }

        // Example: " Rolled_Back " trims and lowercases to "rolled_back" and reads as RolledBack.
        return raw.Trim().ToLowerInvariant() switch
        {
            "pending" => AlreLioTaskStatus.Pending,
            "draft" => AlreLioTaskStatus.Draft,
            "running" => AlreLioTaskStatus.Running,
            "completed" => AlreLioTaskStatus.Completed,
            "failed" => AlreLioTaskStatus.Failed,
            "rolled_back" or "rolledback" => AlreLioTaskStatus.RolledBack,
            _ => throw new JsonException("status must be pending, draft, running, completed, failed, or rolled_back.")
        };
    }

    public override void Write(Utf8JsonWriter writer, AlreLioTaskStatus value, JsonSerializerOptions options)
    {
        // Any enum value not listed here, including Pending and undefined numeric values, is
        // written as "pending".
        writer.WriteStringValue(value switch
        {
            AlreLioTaskStatus.Draft => "draft",
            AlreLioTaskStatus.Running => "running",
            AlreLioTaskStatus.Completed => "completed",
            AlreLioTaskStatus.Failed => "failed",
            AlreLioTaskStatus.RolledBack => "rolled_back",
            _ => "pending"
        });
    }

    /// <summary>
    /// Keep this mapping identical to Write so stored text and JSON text agree.
    /// </summary>
    public static string ToStorageValue(AlreLioTaskStatus value) =>
        value switch
        {
            AlreLioTaskStatus.Draft => "draft",
            AlreLioTaskStatus.Running => "running",
            AlreLioTaskStatus.Completed => "completed",
            AlreLioTaskStatus.Failed => "failed",
            AlreLioTaskStatus.RolledBack => "rolled_back",
            _ => "pending"
        };

    /// <summary>
    /// The value is set to Pending before any check, so callers see Pending whenever false is
    /// returned.
    /// </summary>
    public static bool TryParse(string? raw, out AlreLioTaskStatus value)
    {
        value = AlreLioTaskStatus.Pending;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        switch (raw.Trim().ToLowerInvariant())
        {
            case "pending":
                value = AlreLioTaskStatus.Pending;
                return true;
            case "draft":
                value = AlreLioTaskStatus.Draft;
                return true;
            case "running":
                value = AlreLioTaskStatus.Running;
                return true;
            case "completed":
                value = AlreLioTaskStatus.Completed;
                return true;
            case "failed":
                value = AlreLioTaskStatus.Failed;
                return true;
            case "rolled_back":
            case "rolledback":
                value = AlreLioTaskStatus.RolledBack;
                return true;
            default:
                return false;
        }
    }
}
