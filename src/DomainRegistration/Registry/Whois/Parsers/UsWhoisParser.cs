/*
 * Runs the generic WHOIS parse for .us, then falls back to "Registrar" or "Registrar IANA ID" for
 * the registrar and to "Registry Expiry Date" for expiry, only where those are null.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class UsWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "us";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "Registrar IANA ID");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(
            WhoisKeyValueHelper.FirstValue(map, "Registry Expiry Date"));
    }
}
