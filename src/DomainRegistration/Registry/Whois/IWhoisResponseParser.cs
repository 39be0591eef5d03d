/*
 * Contract for a WHOIS text parser that states which TLDs it handles; Parse may return null.
 */
namespace AlreLio.DomainRegistration.Registry.Whois;

internal interface IWhoisResponseParser
{
    bool CanParse(string tld);

    WhoisParsedData? Parse(string rawText, string tld);
}
