/*
 * Lowercase labels naming the RDAP and WHOIS lookup source kinds.
 */
namespace AlreLio.DomainRegistration;

public static class RegistrationLookupSourceKinds
{
    public const string Rdap = "rdap";
    public const string Whois = "whois";
}
