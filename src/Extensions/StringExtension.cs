/*
 * Extension helpers that reformat JSON text and read flags out of string-array tags.
 * ToJsonPrettify, ToCompactJson and the public IsValidJson all route through the private
 * IsValidJson overload. That overload trims the input, requires it to be wrapped in braces or
 * brackets, parses it with JsonDocument and can reserialize it indented or compact. The formatting
 * helpers return the original string whenever parsing fails. The tag helpers return false or an
 * empty string when the array is null.
 */
using System.Text.Json;

namespace AlreLio.Extensions;

public static class StringExtension
{
    /// <summary>
    /// Returns the indented form only when the input parses as a JSON object or array; a bare
    /// number or malformed text comes back unchanged.
    /// </summary>
    public static string ToJsonPrettify(this string str)
    {
        if (str == null)
        {
            return str;
        }
        string jsonString = "";
        string errorMessage = "";
        if (str.IsValidJson(out errorMessage, out jsonString, true))
        {
            return jsonString;
        }
        return str;
    }

    public static string ToCompactJson(this string str)
    {
        if (str == null)
        {
            return str;
        }
        string jsonString = "";
        string errorMessage = "";
        if (str.IsValidJson(out errorMessage, out jsonString, false, true))
        {
            return jsonString;
        }
        return str;
    }

    /// <summary>
    /// Matches the exact, case-sensitive tag text, so "overridden:true" does not count;
    /// ContainsJsonTag follows the same rule.
    /// </summary>
    public static bool ContainsOverriddenTag(this string[] tags)
    {
        if (tags == null)
        {
            return false;
        }
        return !String.IsNullOrWhiteSpace(
            tags.FirstOrDefault(t => t == "overridden:True")
        );
    }

    public static bool IsAnnotationHeader(this string[] tags)
    {
        if (tags == null)
        {
            return false;
        }
        return !String.IsNullOrWhiteSpace(
            tags.FirstOrDefault(t => t.Contains("annotation:"))
        );
    }

    /// <summary>
    /// The first tag containing "inKv:" is split on colons, with empty parts dropped and whitespace
    /// trimmed. Its second part is compared case-insensitively with true, so "inKv: TRUE" gives
    /// true and "inKv:no" gives false.
    /// </summary>
    public static bool InKv(this string[] tags)
    {
        if (tags == null)
        {
            return false;
        }
        var val = tags.FirstOrDefault(t => t.Contains("inKv:"));
        if (!String.IsNullOrWhiteSpace(val)
            && val.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[1].ToLower() == bool.TrueString.ToLower())
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    public static string AnnotationHeader(this string[] tags, bool headingOnly = false)
    {
        if (tags == null)
        {
            return "";
        }
        var annotationHeaderTag = tags.FirstOrDefault(t => t.Contains("annotation:"));
        if (!String.IsNullOrWhiteSpace(annotationHeaderTag))
        {
            if (headingOnly)
            {
                // Only the segment after the first colon is kept, so "annotation:database" becomes
                // "Database" and "annotation:a:b" becomes "A".
                var result = annotationHeaderTag.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1];
                return result[0].ToString().ToUpper() + result.Substring(1, result.Length - 1);
            }
            return annotationHeaderTag;
        }
        return String.Empty;
    }

    public static bool ContainsJsonTag(this string[] tags)
    {
        if (tags == null)
        {
            return false;
        }
        return !String.IsNullOrWhiteSpace(
            tags.FirstOrDefault(t => t == "isJson:True")
        );
    }

    public static bool IsValidJson(this string input, out string errorMessage) => input.IsValidJson(out errorMessage, out _);

    /// <summary>
    /// Input without outer braces or brackets, such as a quoted string, returns false and leaves
    /// errorMessage empty; only a failed parse fills it. When both prettify and compact are set,
    /// the compact result overwrites the indented one.
    /// </summary>
    private static bool IsValidJson(this string input, out string errorMessage, out string jsonString, bool prettify = false, bool compact = false)
    {
        jsonString = "";
        errorMessage = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        input = input.Trim();
        if ((input.StartsWith("{") && input.EndsWith("}")) || //For object
            (input.StartsWith("[") && input.EndsWith("]"))) //For array
        {
            try
            {
                using var document = JsonDocument.Parse(input);
                if (prettify)
                {
                    jsonString = System.Text.Json.JsonSerializer.Serialize(document, new JsonSerializerOptions()
                    {
                        WriteIndented = true
                    });
                }
                if (compact)
                {
                    jsonString = System.Text.Json.JsonSerializer.Serialize(document, new JsonSerializerOptions()
                    {
                        WriteIndented = false
                    });
                }
                return true;
            }
            catch (JsonException ex)
            {
                // Parse errors return false with the message in errorMessage instead of throwing.
                errorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
        else
        {
            return false;
        }
    }
}
