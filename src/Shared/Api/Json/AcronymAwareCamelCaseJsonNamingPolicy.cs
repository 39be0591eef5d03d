using System.Text.Json;

namespace AlreLio.Shared.Api.Json;

/// <summary>
/// camelCase naming with explicit exceptions for acronym-style property names.
/// </summary>
public sealed class AcronymAwareCamelCaseJsonNamingPolicy : JsonNamingPolicy
{
    /// <summary>Shared singleton used by shared serializer options.</summary>
    public static AcronymAwareCamelCaseJsonNamingPolicy Instance { get; } = new();

    /// <inheritdoc />
    public override string ConvertName(string name)
    {
        // Replacements run in order on the camelCased name; the specific prefixes go before the
        // bare "dNS" fallback, e.g. "PrimaryDNS" becomes "primaryDNS", then "primaryDns".
        var converted = JsonNamingPolicy.CamelCase.ConvertName(name);
        return converted
            .Replace("primaryDNS", "primaryDns", StringComparison.Ordinal)
            .Replace("parentDNS", "parentDns", StringComparison.Ordinal)
            .Replace("idDNS", "idDns", StringComparison.Ordinal)
            .Replace("dNS", "dns", StringComparison.Ordinal);
    }
}
