using AlreLio.Shared.Contracts;

namespace AlreLio.Shared.Certificate;

/// <summary>
/// Conditional GET semantics for <c>/api/agent/v1/certificates/{id}/download?type=…</c> (private key, PEM bundle, or single PEM artifact; HTTP
/// <c>Last-Modified</c> / <c>If-Modified-Since</c>), without loading certificate payloads from disk.
/// </summary>
public static class CertificateDownloadConditional
{
    public static DateTime TruncateToHttpTimestampUtc(DateTime utc)
    {
        // Unspecified kinds are treated as already UTC, not local; Local values are converted.
        var dt = utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc.ToUniversalTime();
        // HTTP dates have whole-second precision, so sub-second ticks are dropped; 12:00:00.750
        // becomes 12:00:00, and a file is not reported as newer than the header it was served
        // with.
        return new DateTime(dt.Ticks - (dt.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
    }

    /// <summary>Parses RFC 1123 <c>If-Modified-Since</c> (curl sends this).</summary>
    public static bool TryParseIfModifiedSinceHeader(string headerValue, out DateTime sinceUtc)
    {
        sinceUtc = default;
        if (string.IsNullOrWhiteSpace(headerValue))
            return false;
        // DateTime.TryParse uses the current culture and converts a "GMT" suffix to local time,
        // which the truncation then turns back into UTC.
        if (!DateTime.TryParse(headerValue, out var parsed))
            return false;
        sinceUtc = TruncateToHttpTimestampUtc(parsed);
        return true;
    }

    /// <summary>Resolves the on-disk path an agent can stat for conditional download responses.</summary>
    public static string? ResolveStoragePath(CertificateInfo cert, string downloadType)
    {
        // "concat" and "pem-bundle" are built from several files, so no single path can be
        // returned for them.
        var normalized = downloadType.Trim().ToLowerInvariant();
        if (normalized is "concat" or "pem-bundle")
            return null;

        // Unrecognised types, including "fullchain", fall back to the full chain file.
        return normalized switch
        {
            "cert"    => cert.CertificatePath,
            "privkey" or "key" => cert.PrivateKeyPath,
            "chain"   => cert.ChainPath,
            _         => cert.FullChainPath,
        };
    }

    /// <summary>Newest timestamp among files backing the chosen download artifact (conservative when multiple exist).</summary>
    public static DateTime? GetMaterialLastWriteUtc(CertificateInfo cert, string downloadType)
    {
        // Bundles use the newest of the key, certificate and full chain, so a change to any one of
        // them invalidates a cached copy.
        var normalized = downloadType.Trim().ToLowerInvariant();
        if (normalized is "concat" or "pem-bundle")
            return GetNewestExistingLastWriteUtc(cert.PrivateKeyPath, cert.CertificatePath, cert.FullChainPath);

        // A missing or absent file yields null, so callers cannot send a 304 when there is nothing
        // on disk.
        var path = ResolveStoragePath(cert, normalized);
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
            ? TruncateToHttpTimestampUtc(File.GetLastWriteTimeUtc(path))
            : null;
    }

    /// <summary>True when the client copy is at least as new as resolved storage material (HTTP 304).</summary>
    public static bool IsNotModifiedSince(DateTime ifModifiedSinceUtc, DateTime materialLastWriteUtc)
        => TruncateToHttpTimestampUtc(materialLastWriteUtc) <= TruncateToHttpTimestampUtc(ifModifiedSinceUtc);

    /// <summary>
    /// Missing paths are skipped; null is returned only when no file exists.
    /// </summary>
    static DateTime? GetNewestExistingLastWriteUtc(params string?[] paths)
    {
        DateTime? newest = null;
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p) || !File.Exists(p))
                continue;
            var t = TruncateToHttpTimestampUtc(File.GetLastWriteTimeUtc(p));
            if (newest is null || t > newest.Value)
                newest = t;
        }

        return newest;
    }
}
