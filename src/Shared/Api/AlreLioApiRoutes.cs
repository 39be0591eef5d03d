namespace AlreLio.Shared.Api;

/// <summary>
/// Server-side prefix for all management API routes (Web URL / Api server).
/// Distinct from <c>/api/v1/*</c> used by agents.
/// </summary>
public static class AlreLioApiRoutes
{
    /// <summary>
    /// Versioned management prefix (e.g. <c>/v1/api/dashboard/summary</c>).
    /// </summary>
    public const string VersionPrefix = "/v1";

    /// <summary>
    /// Route builds on this value; it must stay equal to VersionPrefix + "/api".
    /// </summary>
    public const string Prefix = "/v1/api";

    /// <summary>Combines <see cref="Prefix"/> with a route suffix.</summary>
    public static string Route(string suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
            throw new ArgumentException("suffix is required.", nameof(suffix));
        // Exactly one slash is inserted: "hosts" and "/hosts" both give "/v1/api/hosts". A suffix
        // starting with "//" keeps the double slash.
        return suffix.StartsWith('/') ? Prefix + suffix : Prefix + "/" + suffix;
    }
}
