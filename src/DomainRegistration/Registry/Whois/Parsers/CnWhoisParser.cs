/*
 * Fills the registrar name and expiry for .cn WHOIS text, preferring the "Sponsoring Registrar"
 * and "Expiration Time" labels; fields already set stay as they are.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class CnWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "cn";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Sponsoring Registrar", "Registrar");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(WhoisKeyValueHelper.FirstValue(map, "Expiration Time", "Expiration Date"));
    }
}
