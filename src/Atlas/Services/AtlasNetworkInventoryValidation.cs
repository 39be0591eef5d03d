/*
 * Checks the optional IPv4 fields of a network inventory request and picks the egress address.
 * Validate checks fields in a fixed order and returns the first error or null, and NormalizeEgress
 * prefers public egress over primary public.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services
{
    public static class AtlasNetworkInventoryValidation
    {
        public static string? Validate(AtlasNetworkInventoryRequest? request)
        {
            if (request is null)
                return "Network inventory payload is required.";

            var primary = ValidateOptionalIpv4(request.PrimaryInterfaceIpv4, "Primary interface IPv4");
            if (primary is not null)
                return primary;

            var egress = ValidateOptionalIpv4(request.PublicEgressIpv4, "Public egress IPv4");
            if (egress is not null)
                return egress;

            var publicV4 = ValidateOptionalIpv4(request.PrimaryPublicIpv4, "Primary public IPv4");
            if (publicV4 is not null)
                return publicV4;

            return ValidateOptionalIpv4(request.GatewayIpv4, "Gateway IPv4");
        }

        internal static string? NormalizeEgress(AtlasNetworkInventoryRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.PublicEgressIpv4))
                return request.PublicEgressIpv4.Trim();
            if (!string.IsNullOrWhiteSpace(request.PrimaryPublicIpv4))
                return request.PrimaryPublicIpv4.Trim();
            return null;
        }

        private static string? ValidateOptionalIpv4(string? value, string fieldLabel)
        {
            // A null or blank field counts as omitted, not as an error.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Rejects IPv6 by address family, so "::1" parses but still returns the error.
            if (!System.Net.IPAddress.TryParse(value.Trim(), out var parsed) ||
                parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return $"{fieldLabel} must be a valid IPv4 address.";
            }

            return null;
        }
    }
}
