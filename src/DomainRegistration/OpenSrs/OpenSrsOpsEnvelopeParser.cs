/*
 * Turns registrar OPS XML responses into dictionaries and typed results. Both entry points treat
 * the first dt_assoc in the document as the data block. They convert it with ParseAssoc, which
 * maps each keyed item, recursively through ParseItemValue and ParseArray, to a string, a nested
 * dictionary or a list. Parse returns a general OpenSrsOpsResponse with flattened string
 * attributes and leaves judging the response code to the caller. ParseDomainListPage throws on any
 * code other than 200 and reads the domain rows and the paging flag.
 */
using System.Globalization;
using System.Xml.Linq;

namespace AlreLio.DomainRegistration.OpenSrs;

internal static class OpenSrsOpsEnvelopeParser
{
    public static OpenSrsOpsResponse Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            // Empty or whitespace input fails with no response code.
            throw new OpenSrsRequestException("The registrar returned an empty response.");
        }

        XDocument document;
        try
        {
            document = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (Exception ex)
        {
            throw new OpenSrsRequestException($"The registrar returned a response that could not be read: {ex.Message}");
        }

        // Descendants walks in document order, so the outermost dt_assoc is found before any
        // nested one.
        var dataBlock = document.Descendants("dt_assoc").FirstOrDefault()
            ?? throw new OpenSrsRequestException("The registrar returned an unexpected response shape.");

        var values = ParseAssoc(dataBlock);
        var result = new OpenSrsOpsResponse
        {
            ResponseCode = int.TryParse(GetString(values, "response_code"), out var code) ? code : null,
            ResponseText = GetString(values, "response_text"),
            Action = GetString(values, "action")
        };

        // Attributes are copied only when the item holds a dictionary; a list or string value
        // there is ignored.
        if (values.TryGetValue("attributes", out var attributes) &&
            attributes is Dictionary<string, object> attributeMap)
        {
            // Flattening removes nesting: keys from inner dictionaries land at the top level, and
            // a later key that matches ignoring case overwrites the earlier one.
            foreach (var (key, value) in FlattenAssoc(attributeMap))
            {
                result.Attributes[key] = value;
            }
        }

        return result;
    }

    public static OpenSrsDomainListPage ParseDomainListPage(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new OpenSrsRequestException("The registrar returned an empty response.");
        }

        // Unlike Parse, malformed XML here surfaces as the XmlException thrown by XDocument.Parse,
        // not as an OpenSrsRequestException.
        var document = XDocument.Parse(xml, LoadOptions.None);
        var dataBlock = document.Descendants("dt_assoc").FirstOrDefault()
            ?? throw new OpenSrsRequestException("The registrar returned an unexpected response shape.");

        var values = ParseAssoc(dataBlock);
        var responseCode = int.TryParse(GetString(values, "response_code"), out var code) ? code : (int?)null;
        // Any code other than 200, including a missing one, counts as failure.
        if (responseCode != 200)
        {
            var message = GetString(values, "response_text") ?? "Domain inventory request failed.";
            // Codes 401, 410 and 415 are treated as credential problems; every other failure keeps
            // its code on an OpenSrsRequestException.
            if (responseCode is 401 or 410 or 415)
            {
                throw new OpenSrsAuthException(message);
            }

            throw new OpenSrsRequestException(message, responseCode);
        }

        // When attributes are missing, an empty map is used, so the lookups below simply find
        // nothing.
        var attributes = values.TryGetValue("attributes", out var rawAttributes) &&
                         rawAttributes is Dictionary<string, object> attrMap
            ? attrMap
            : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        var items = new List<OpenSrsDomainListItem>();
        // exp_domains must parse as a list. Rows that are not dictionaries, or that lack a
        // non-blank name, are skipped.
        if (attributes.TryGetValue("exp_domains", out var rawDomains) && rawDomains is List<object> domainRows)
        {
            foreach (var row in domainRows)
            {
                if (row is not Dictionary<string, object> rowMap)
                {
                    continue;
                }

                var name = GetString(rowMap, "name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                items.Add(new OpenSrsDomainListItem(
                    name.Trim(),
                    ParseExpiry(GetString(rowMap, "expiredate"))));
            }
        }

        var remainder = GetString(attributes, "remainder");
        return new OpenSrsDomainListPage
        {
            Items = items,
            HasMorePages = string.Equals(remainder, "1", StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Keys ignore case. Items with no key attribute or a blank one are dropped, and a repeated key
    /// keeps the last value.
    /// </summary>
    private static Dictionary<string, object> ParseAssoc(XElement assoc)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in assoc.Elements("item"))
        {
            var key = item.Attribute("key")?.Value;
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            result[key] = ParseItemValue(item);
        }

        return result;
    }

    /// <summary>
    /// Checks for a nested dt_assoc, then a dt_array, and otherwise returns the item's trimmed
    /// text, which joins the text of all its descendants.
    /// </summary>
    private static object ParseItemValue(XElement item)
    {
        var assoc = item.Element("dt_assoc");
        if (assoc is not null)
        {
            return ParseAssoc(assoc);
        }

        var array = item.Element("dt_array");
        if (array is not null)
        {
            return ParseArray(array);
        }

        return item.Value.Trim();
    }

    /// <summary>
    /// Item order is kept, and any key attributes on array items are ignored.
    /// </summary>
    private static List<object> ParseArray(XElement array)
    {
        var result = new List<object>();
        foreach (var item in array.Elements("item"))
        {
            result.Add(ParseItemValue(item));
        }

        return result;
    }

    /// <summary>
    /// Tries general invariant-culture parsing first, then four fixed formats. Both steps assume
    /// UTC when the text has no zone and convert any given offset to UTC. Input that matches
    /// neither step returns null.
    /// </summary>
    private static DateTime? ParseExpiry(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed;
        }

        if (DateTime.TryParseExact(
                raw,
                ["yyyy/MM/dd", "yyyy-MM-dd", "dd-MMM-yyyy", "yyyy-MM-dd HH:mm:ss"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Yields string leaves depth-first and skips list values, so array-valued attributes never
    /// reach Attributes.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> FlattenAssoc(Dictionary<string, object> values)
    {
        foreach (var (key, rawValue) in values)
        {
            if (rawValue is string stringValue)
            {
                yield return new KeyValuePair<string, string>(key, stringValue);
                continue;
            }

            if (rawValue is Dictionary<string, object> assocValue)
            {
                foreach (var nested in FlattenAssoc(assocValue))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Returns null for a missing key, and also for a dictionary or list value, because only
    /// strings pass the as-cast.
    /// </summary>
    private static string? GetString(Dictionary<string, object> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value as string : null;
    }
}
