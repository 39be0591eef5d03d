/*
 * Lowercase environment labels that Resolve compares ordinally, so their casing matters.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public static class OpenSrsEnvironmentKinds
{
    public const string Test = "test";

    public const string Live = "live";
}
