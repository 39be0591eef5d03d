/*
 * Lets a subclass claim one TLD by case-insensitive match and post-process the generic result.
 * Parse runs GenericWhoisParser first, then passes the same data object to ApplyTldSpecific, so
 * overrides can read or overwrite any field the generic pass set. Each instance owns its own
 * generic parser.
 */
namespace AlreLio.DomainRegistration.Registry.Whois.Parsers;

internal abstract class TldWhoisParserBase : IWhoisResponseParser
{
    private readonly GenericWhoisParser _generic = new();

    protected abstract string Tld { get; }

    public bool CanParse(string tld) => string.Equals(tld, Tld, StringComparison.OrdinalIgnoreCase);

    public WhoisParsedData Parse(string rawText, string tld)
    {
        var data = _generic.Parse(rawText, tld);
        ApplyTldSpecific(rawText, data);
        return data;
    }

    protected virtual void ApplyTldSpecific(string rawText, WhoisParsedData data)
    {
    }
}
