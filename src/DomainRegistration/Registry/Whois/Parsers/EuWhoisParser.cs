/*
 * Fills the registrar name for .eu WHOIS text, falling back to "Name", and the expiry from
 * "Registry Expiry Date"; fields already set stay untouched.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class EuWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "eu";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "Name");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(WhoisKeyValueHelper.FirstValue(map, "Registry Expiry Date"));
    }
}
