/*
 * Runs the generic WHOIS parse for .it, then fills expiry and registrar only where they are still
 * null, trying keys such as "expire-date" and "Registrar Organization".
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class ItWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "it";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(
            WhoisKeyValueHelper.FirstValue(map, "expire-date", "Expire Date"));
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "Registrar Organization");
        // Set unconditionally, overriding whatever lock kind the generic status parse produced.
        data.TransferLockKind = "unsupported";
    }
}
