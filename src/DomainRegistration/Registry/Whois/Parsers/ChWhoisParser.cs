/*
 * Fills the registrar name and expiry for .ch WHOIS text, trying each label in order; fields that
 * already hold a value are left untouched.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class ChWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "ch";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "Holder of domain name");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(WhoisKeyValueHelper.FirstValue(map, "Expiration date", "Valid until"));
    }
}
