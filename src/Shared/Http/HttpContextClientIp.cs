using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;

namespace AlreLio.Shared.Http;

/// <summary>
/// Client IP, taken from the accepted connection (<see cref="HttpContext.Connection"/>).
/// Only when no remote address is available is the first <c>X-Forwarded-For</c> entry used.
/// </summary>
public static class HttpContextClientIp
{
    public static string? GetClientIp(HttpContext? context)
    {
        if (context is null) return null;

        var ip = context.Connection.RemoteIpAddress;
        if (ip is not null)
        {
            // IPv4 clients on a dual-stack socket arrive as ::ffff:a.b.c.d; mapping gives
            // "a.b.c.d", so the same client yields one string either way.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            var v = ip.ToString();
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }

        var xff = context.Request.Headers[ForwardedHeadersDefaults.XForwardedForHeaderName].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(xff)) return null;
        var first = xff.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? null : first.Trim();
    }
}
