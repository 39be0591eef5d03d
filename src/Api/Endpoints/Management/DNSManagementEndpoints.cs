/*
 * Maps DNS management routes under /management/dns, with a DNS license check on the whole group
 * and a per-request permission check through ManagementAuth.Require. When access is denied,
 * Require returns a result that ends the request early. One route lists zones built from the
 * configured DNS domains. The other reports which TSIG algorithms a provider type supports.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace AlreLio.Api.Endpoints.Management;

internal static class DNSManagementEndpoints
{
    public static void MapDNSManagementEndpoints(this WebApplication app)
    {
        var dnsMgmt = app.MapAlreLioApiGroup("/management/dns").RequireDNSLicense();

        dnsMgmt.MapGet("/zones", (HttpContext ctx, IManagementAuthorizer authz, IAlreLioConfigurationService configuration) =>
        {
            // A non-null result from Require is returned as-is, so the rest of the handler runs
            // only for permitted callers.
            var denied = ManagementAuth.Require(ctx, authz, "dns.read");
            if (denied != null) return denied;
            var cfg = configuration.LoadConfiguration();
            var zones = cfg.DNSDomains.Select(DomainManagementMapper.ToDNSZoneResponse).ToList();
            return Results.Ok(zones);
        })
        .WithSummary("List DNS zones derived from domain configuration")
        .WithTags("Management — DNS");

        dnsMgmt.MapGet("/tsig-algorithms", (string providerType, HttpContext ctx, IManagementAuthorizer authz) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.read");
            if (denied != null) return denied;

            // Trimming and ignoreCase let " powerdns " parse; an unknown or null value yields 400
            // with the raw input in the message.
            if (!Enum.TryParse<DNSProviderType>(providerType?.Trim(), ignoreCase: true, out var pt))
                return Results.BadRequest(new { error = $"Unknown providerType \"{providerType}\"." });

            // Only PowerDns and Bind get the list; every other valid provider type gets an empty
            // array rather than an error.
            string[] algorithms = pt is DNSProviderType.PowerDns or DNSProviderType.Bind
                ? TsigAlgorithms
                : [];
            return Results.Ok(algorithms);
        })
        .WithSummary("List supported TSIG algorithms for a DNS provider type")
        .WithTags("Management — DNS");
    }

    internal static readonly string[] TsigAlgorithms =
    [
        "hmac-sha256",
        "hmac-sha512",
        "hmac-sha384",
        "hmac-sha224",
        "hmac-sha1",
        "hmac-md5"
    ];
}
