/*
 * Fills the registrar name and expiry for .es WHOIS text, falling back to the "Titular" and "Fecha
 * de expiracion" labels; values already set are not overwritten.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class EsWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "es";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar", "Titular");
        data.ExpiresAtUtc ??= WhoisKeyValueHelper.ParseExpiry(WhoisKeyValueHelper.FirstValue(map, "Expiration Date", "Fecha de expiracion"));
    }
}
