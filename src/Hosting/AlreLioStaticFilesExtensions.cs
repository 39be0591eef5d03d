/*
 * Serves the web root with two rewritten files placed ahead of the standard static-file
 * middleware. An inline middleware answers "/" and "/index.html" with index.html after replacing a
 * build-number token and inlining the import map, and answers "/js/importmap.json" with the same
 * token replaced. For other asset paths it strips conditional headers when the browser asks for a
 * fresh copy, then hands over to default-file and static-file handling.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace AlreLio.Hosting;

internal static class AlreLioStaticFilesExtensions
{
    /// <summary>Serve <c>wwwroot</c> before <c>UseAlreLioAuth</c> so the shell login page matches unauthenticated state.</summary>
    internal static WebApplication UseAlreLioStaticWebAssets(this WebApplication app)
    {
        // Registered first, so its checks see the request path before default-file rewriting, and
        // its header removals happen before the static-file middleware compares validators.
        app.Use(async (context, next) =>
        {
            if (await TryWriteIndexHtmlAsync(context, app.Environment.WebRootPath).ConfigureAwait(false))
            {
                return;
            }

            if (await TryWriteImportMapAsync(context, app.Environment.WebRootPath).ConfigureAwait(false))
            {
                return;
            }

            var currentPath = context.Request.Path.Value ?? "";
            var isStaticAsset = IsStaticAssetPath(currentPath);

            if (isStaticAsset)
            {
                var invalidateStaticAssets = RequestsFreshStaticAsset(context.Request);
                if (invalidateStaticAssets)
                {
                    // Native browser module loading uses no-cache/no-store revalidation after a build.
                    // Invalidate selected static assets before the static file middleware evaluates If-None-Match / Modified.
                    context.Request.Headers.Remove("If-None-Match");
                    context.Request.Headers.Remove("If-Modified-Since");
                    context.Request.Headers.Remove("If-Unmodified-Since");
                    context.Request.Headers.Remove("If-Match");
                    context.Request.Headers.Remove("If-Range");
                }
            }

            await next(context).ConfigureAwait(false);
        });

        // Directory requests left unanswered, such as a subfolder ending in a slash, are rewritten
        // to their default document before static-file serving.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = app.Environment.WebRootFileProvider,
            ContentTypeProvider = new FileExtensionContentTypeProvider()
        });
        return app;
    }

    /// <summary>
    /// Returns true only after the whole response is written, telling the caller to stop the
    /// pipeline; false means nothing was written and the request continues.
    /// </summary>
    private static async Task<bool> TryWriteIndexHtmlAsync(HttpContext context, string? webRootPath)
    {
        if (string.IsNullOrWhiteSpace(webRootPath))
        {
            return false;
        }

        var requestPath = context.Request.Path.Value ?? "";
        // Comparison ignores case, so "/INDEX.HTML" is rewritten too, while any other path,
        // including "/index.htm", falls through.
        if (!requestPath.Equals("/", StringComparison.OrdinalIgnoreCase) &&
            !requestPath.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var indexPath = Path.Combine(webRootPath, "index.html");
        if (!File.Exists(indexPath))
        {
            return false;
        }

        // The file is read on every request, so edits show without restarting, and the read stops
        // if the client disconnects.
        var html = await File.ReadAllTextAsync(indexPath, context.RequestAborted).ConfigureAwait(false);
        // Every occurrence of the token becomes the same fixed literal used for the import map, so
        // the page and the map carry equal values.
        html = html.Replace("__ALRELIO_BUILD_NUMBER_VALUE__", "20260806151949", StringComparison.Ordinal);
        html = InjectInlineImportMap(html, webRootPath);

        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-cache";
        await context.Response.WriteAsync(html, context.RequestAborted).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The tag must match character for character, so a different attribute order, quoting or
    /// spacing, or a missing map file, returns the page unchanged.
    /// </summary>
    private static string InjectInlineImportMap(string html, string webRootPath)
    {
        const string externalMap = """<script type="importmap" src="/js/importmap.json"></script>""";
        if (!html.Contains(externalMap, StringComparison.Ordinal))
        {
            return html;
        }

        var mapPath = Path.Combine(webRootPath, "js", "importmap.json");
        if (!File.Exists(mapPath))
        {
            return html;
        }

        var json = File.ReadAllText(mapPath);
        json = json.Replace("__ALRELIO_BUILD_NUMBER_VALUE__", "20260806151949", StringComparison.Ordinal);
        var inline = $"""<script type="importmap">{json}</script>""";
        return html.Replace(externalMap, inline, StringComparison.Ordinal);
    }

    /// <summary>
    /// Serves a separately fetched import map with the same token replacement as the inlined copy,
    /// so both forms carry identical values.
    /// </summary>
    private static async Task<bool> TryWriteImportMapAsync(HttpContext context, string? webRootPath)
    {
        if (string.IsNullOrWhiteSpace(webRootPath))
        {
            return false;
        }

        var requestPath = context.Request.Path.Value ?? "";
        if (!requestPath.Equals("/js/importmap.json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var mapPath = Path.Combine(webRootPath, "js", "importmap.json");
        if (!File.Exists(mapPath))
        {
            return false;
        }

        var json = await File.ReadAllTextAsync(mapPath, context.RequestAborted).ConfigureAwait(false);
        json = json.Replace("__ALRELIO_BUILD_NUMBER_VALUE__", "20260806151949", StringComparison.Ordinal);

        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Headers.CacheControl = "no-cache";
        await context.Response.WriteAsync(json, context.RequestAborted).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Prefixes include the trailing slash and ignore case, so "/JS/app.js" counts as an asset but
    /// "/js" or "/jsx/a.js" does not.
    /// </summary>
    private static bool IsStaticAssetPath(string path) =>
        path.StartsWith("/js/", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/css/", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/shared/jalvivex-ui/", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/modules/", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/docs/", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/js/app.js", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/js/importmap.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the substring no-cache is searched, so "max-age=0, no-cache" qualifies while "no-store"
    /// alone does not; either header is enough.
    /// </summary>
    private static bool RequestsFreshStaticAsset(HttpRequest request)
    {
        if (request.Headers.TryGetValue("Cache-Control", out var cacheControl) &&
            cacheControl.ToString().Contains("no-cache", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (request.Headers.TryGetValue("Pragma", out var pragma) &&
            pragma.ToString().Contains("no-cache", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
