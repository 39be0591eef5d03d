namespace AlreLio.Hosting;

/// <summary>
/// Build number values fixed at compile time.
/// </summary>
internal static class AlreLioBuildInfo
{
    /// <summary>
    /// Marker text that stands where a build number has not been set.
    /// </summary>
    internal const string BuildNumberPlaceholder = "__ALRELIO_BUILD_NUMBER_VALUE__";

    internal const string BuildNumber = "20260806151949";
}
