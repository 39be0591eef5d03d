/*
 * Runs the generic WHOIS parse for .jp, then fills registrar and expiry only where they are still
 * null, also accepting bracketed keys such as "[Expires on]" and "[Registrar]".
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class JpWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "jp";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "[Registrar]");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(
            WhoisKeyValueHelper.FirstValue(map, "Expires on", "[Expires on]", "Expires On"));
    }
}
