/*
 * Chooses the registrar base address: a non-blank override wins and is trimmed; otherwise the
 * environment kind picks the live or test host.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public static class OpenSrsEndpoints
{
    public const string Test = "https://horizon.opensrs.net:55443";

    public const string Live = "https://rr-n1-tor.opensrs.net:55443";

    public static string Resolve(string environmentKind, string? endpointOverride)
    {
        if (!string.IsNullOrWhiteSpace(endpointOverride))
        {
            return endpointOverride.Trim();
        }

        // The comparison is ordinal and case-sensitive, so "Live", null or any unknown kind falls
        // back to Test.
        return string.Equals(environmentKind, OpenSrsEnvironmentKinds.Live, StringComparison.Ordinal)
            ? Live
            : Test;
    }
}
