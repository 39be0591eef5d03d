/*
 * Runs the generic WHOIS parse for .io, then fills registrar and expiry only where they are still
 * null, trying extra keys such as "Registrar URL".
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class IoWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "io";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "Registrar URL");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(
            WhoisKeyValueHelper.FirstValue(map, "Registry Expiry Date", "Expiry Date"));
    }
}
