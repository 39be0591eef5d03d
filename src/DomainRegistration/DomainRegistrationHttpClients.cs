/*
 * Two constant strings, one for RDAP traffic and one for OpenSRS traffic, so every caller uses the
 * same spelling for each HTTP client.
 */
namespace AlreLio.DomainRegistration;

public static class DomainRegistrationHttpClients
{
    public const string Rdap = "DomainRegistration.Rdap";
    public const string OpenSrs = "DomainRegistration.OpenSrs";
}
