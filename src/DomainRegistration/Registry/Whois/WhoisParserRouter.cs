/*
 * Picks the WHOIS parser for a TLD by asking each parser in list order and using the first that
 * accepts. The generic parser sits last in the list and is also the fallback when no parser
 * accepts, so Parse always returns data.
 */
using AlreLio.DomainRegistration.Registry.Whois.Parsers;

namespace AlreLio.DomainRegistration.Registry.Whois;

internal sealed class WhoisParserRouter
{
    private readonly IReadOnlyList<IWhoisResponseParser> _parsers;
    private readonly GenericWhoisParser _generic = new();

    public WhoisParserRouter()
    {
        _parsers =
        [
            new DeWhoisParser(),
            new ItWhoisParser(),
            new EuWhoisParser(),
            new EsWhoisParser(),
            new ChWhoisParser(),
            new CnWhoisParser(),
            new JpWhoisParser(),
            new UsWhoisParser(),
            new IoWhoisParser(),
            _generic
        ];
    }

    public WhoisParsedData Parse(string tld, string rawText)
    {
        foreach (var parser in _parsers)
        {
            if (parser.CanParse(tld))
            {
                return parser.Parse(rawText, tld);
            }
        }

        return _generic.Parse(rawText, tld);
    }
}
