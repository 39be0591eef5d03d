/*
 * Serves a stored certificate's material as an HTTP file download. ParseDownloadRequest reads the
 * type and format from the query string and fills in defaults. DownloadAsync then applies its
 * gates in order: the private-key policy for the key source, the export password, the presence of
 * files on disk, and an optional If-Modified-Since check for PEM; after that it exports and
 * responds. DownloadOptions holds per-caller switches, the logger and a download callback, and
 * failures map to 403, 400, 404 or 500 results.
 */
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints;

internal static class CertificateDownloadSupport
{
    /// <summary>
    /// Settings per caller. LogDownload receives the type, the primary DNS name and the exported
    /// byte count.
    /// </summary>
    internal sealed class DownloadOptions
    {
        public bool CheckIfModifiedSince { get; init; }
        public CertificateKeySourceKind KeySource { get; init; }
        public bool RequirePrivateKeyExportPassword { get; init; }
        public ILogger? Logger { get; init; }
        public Action<string, string, int>? LogDownload { get; init; }
    }

    /// <summary>Parsed download query: type, format, optional export password.</summary>
    internal sealed record DownloadRequest(string Type, string Format, string? Password);

    /// <summary>
    /// Blank values fall back to type "fullchain" and format "pem", and both are trimmed and
    /// lower-cased. For example, "?type=%20&amp;format=%20DER" yields ("fullchain", "der").
    /// </summary>
    public static DownloadRequest ParseDownloadRequest(HttpContext ctx)
    {
        var type = ctx.Request.Query["type"].ToString().Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(type))
        {
            type = "fullchain";
        }

        var format = ctx.Request.Query["format"].ToString();
        format = string.IsNullOrWhiteSpace(format) ? "pem" : format.Trim().ToLowerInvariant();

        // This parser never supplies a password, so a caller that needs one must build its own
        // DownloadRequest.
        return new DownloadRequest(type, format, Password: null);
    }

    public static async Task<IResult> DownloadAsync(
        HttpContext ctx,
        CertificateInfo cert,
        string primaryDNSName,
        DownloadOptions options,
        DownloadRequest? request = null,
        CancellationToken ct = default)
    {
        // Callers may pass a request they parsed earlier; otherwise the query string is read here.
        if (request is null)
        {
            request = ParseDownloadRequest(ctx);
        }

        var type = request.Type;
        var format = request.Format;
        var password = request.Password;

        // This policy check runs before any file lookup, so a denied type gets 403 even when the
        // files are missing.
        if (CertificatePrivateKeyRetention.DeniesPrivateKeyDownload(options.KeySource, type))
        {
            options.Logger?.LogWarning(
                "Private key download denied for client-supplied certificate {PrimaryDNSName} (type={Type}).",
                primaryDNSName,
                type);

            return Results.Json(
                new { error = "Private key download is not available for client-supplied certificates." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // The password is enforced only when the option is on and the type carries a private key.
        // A validation failure becomes a 400 carrying the exception message.
        if (options.RequirePrivateKeyExportPassword &&
            CertificateDownloadExport.TypeIncludesPrivateKey(type))
        {
            try
            {
                CertificateDownloadExport.ValidatePrivateKeyExportPassword(password, required: true);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }

        switch (type)
        {
            case "concat":
            case "pem-bundle":
                // Bundle types need the key, the certificate and the full chain all on disk, and
                // the first missing path yields 404.
                foreach (var p in new[] { cert.PrivateKeyPath, cert.CertificatePath, cert.FullChainPath })
                {
                    if (!File.Exists(p))
                    {
                        options.Logger?.LogWarning("Requested file not found on disk: {Path}", p);
                        return Results.NotFound();
                    }
                }

                break;
            default:
            {
                // Any type not listed here, such as "fullchain" or an unknown value, resolves to
                // the full chain path.
                var path = type switch
                {
                    "cert" => cert.CertificatePath,
                    "privkey" or "key" => cert.PrivateKeyPath,
                    "chain" => cert.ChainPath,
                    _ => cert.FullChainPath
                };

                if (!File.Exists(path))
                {
                    options.Logger?.LogWarning("Requested file not found on disk: {Path}", path);
                    return Results.NotFound();
                }

                break;
            }
        }

        // This applies only to PEM. If the header cannot be parsed, the material has no timestamp,
        // or the files are newer, the code falls through to a full response.
        if (options.CheckIfModifiedSince && format == "pem")
        {
            var ims = ctx.Request.Headers.IfModifiedSince.FirstOrDefault();
            if (CertificateDownloadConditional.TryParseIfModifiedSinceHeader(ims, out var ifModifiedSinceUtc) &&
                CertificateDownloadConditional.GetMaterialLastWriteUtc(cert, type) is { } lastWriteUtc &&
                CertificateDownloadConditional.IsNotModifiedSince(
                    ifModifiedSinceUtc,
                    lastWriteUtc))
            {
                return Results.StatusCode(StatusCodes.Status304NotModified);
            }
        }

        byte[] content;
        string filename;
        string contentType;
        try
        {
            // An ArgumentException from normalizing or exporting maps to 400. An
            // InvalidOperationException is logged with its details and reported to the client only
            // as a generic 500.
            var normalizedFormat = CertificateDownloadExport.NormalizeFormat(format);
            (content, filename) = await CertificateDownloadExport
                .ExportAsync(cert, primaryDNSName, type, normalizedFormat, password, ct)
                .ConfigureAwait(false);
            (contentType, _) = CertificateDownloadExport.ContentTypeAndExtension(normalizedFormat);
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            options.Logger?.LogError(
                ex,
                "Certificate export failed for {PrimaryDNSName} type={Type} format={Format}",
                primaryDNSName,
                type,
                format);

            return Results.Json(
                new { error = "The certificate could not be exported in the requested format. Try another format or contact support." },
                statusCode: StatusCodes.Status500InternalServerError);
        }

        // Last-Modified is sent under the same conditions as the 304 check, in RFC 1123 form
        // ("R").
        if (options.CheckIfModifiedSince && format == "pem" &&
            CertificateDownloadConditional.GetMaterialLastWriteUtc(cert, type) is { } setLastModifiedUtc)
        {
            ctx.Response.Headers.LastModified = setLastModifiedUtc.ToString("R");
        }

        // The callback fires only after a successful export, with the length of the body about to
        // be sent.
        options.LogDownload?.Invoke(type, primaryDNSName, content.Length);

        return Results.File(content, contentType, filename);
    }
}
