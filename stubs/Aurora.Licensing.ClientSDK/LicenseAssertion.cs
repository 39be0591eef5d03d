// Stand-in for the Aurora licensing client SDK (Aurora.Licensing.ClientSDK), which no package
// registry serves. Its licence server always refuses: every product is unlicensed, and bind and
// release are refused with LicensingClientException. This file: the portable licence assertion
// and its JSON handling, as the hub stores it.
using System.Text.Json;
using System.Text.Json.Serialization;
using Models;

namespace Aurora.Licensing.ClientSDK
{
    /// <summary>Licence assertion of one subscription: the product and its entitlements.</summary>
    public sealed class LicenseAssertionDto
    {
        public string ProductSlug { get; set; } = string.Empty;

        public SubscriptionLicenseDto? Entitlements { get; set; }
    }

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(LicenseAssertionDto))]
    [JsonSerializable(typeof(BindLicenseResponse))]
    public partial class LicensingClientJsonContext : JsonSerializerContext;

    public static class LicensingAssertionJsonSerializer
    {
        /// <summary>Null for blank text or a JSON null.</summary>
        public static LicenseAssertionDto? DeserializeAssertion(string? json)
            => string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize(json, LicensingClientJsonContext.Default.LicenseAssertionDto);
    }
}

namespace Models
{
    /// <summary>Entitlements of a subscription; custom limits are keyed by name (dns_zones, ...).</summary>
    public sealed class SubscriptionLicenseDto
    {
        public Dictionary<string, int>? CustomLimits { get; set; }
    }
}
