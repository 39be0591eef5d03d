/*
 * Sets X-Robots-Tag on a response so search engines neither index, follow, archive nor snippet it.
 */
using Microsoft.AspNetCore.Http;

namespace AlreLio.Hosting;

internal static class SearchEngineExclusionHeaders
{
    internal const string XRobotsTagValue =
        "noindex, nofollow, noarchive, nosnippet";

    internal static void Apply(HttpResponse response) =>
        response.Headers["X-Robots-Tag"] = XRobotsTagValue;
}
