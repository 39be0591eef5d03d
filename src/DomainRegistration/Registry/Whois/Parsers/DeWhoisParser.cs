/*
 * Fills the registrar name for .de WHOIS text and derives the transfer lock from Status. Unlike
 * the registrar, the lock kind is overwritten whenever Status is non-blank.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal sealed class DeWhoisParser : TldWhoisParserBase
{
    protected override string Tld => "de";

    protected override void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
        var map = WhoisKeyValueHelper.ParseKeyValues(rawText);
        data.RegistrarName ??= WhoisKeyValueHelper.FirstValue(map, "Registrar");
        var status = WhoisKeyValueHelper.FirstValue(map, "Status");
        if (!string.IsNullOrWhiteSpace(status))
        {
            data.TransferLockKind = TransferLockParser.ParseFromWhoisStatusText(status);
        }
    }
}
