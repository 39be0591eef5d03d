// Stands in for the OpenSRS reseller XML API (XCP over HTTPS POST) on loopback, for the actions
// AlreLio's OpenSRS client sends: GET_BALANCE, LOOKUP DOMAIN and GET_DOMAINS_BY_EXPIREDATE. It
// checks X-Username and X-Signature = md5hex(md5hex(body + key) + key) against opensrs.json, whose
// reseller account (balance, domains with expiry, lock and contacts) it answers from.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace LoopbackPeers.OpenSrsApi;

/// <summary>
/// Reads the account JSON once at start and routes every POST path to one handler, which passes the
/// raw body text and the two headers to Reply. Reply checks the signature over that exact text,
/// reads the first dt_assoc into nested case-insensitive dictionaries through ReadAssoc, and picks
/// a branch by action and object. Every answer, failures included, is wrapped by Envelope, whose
/// Value turns dictionaries into dt_assoc and lists into dt_array items. Any other action pair gets
/// code 400, whereas OpenSRS serves many more actions.
/// </summary>
public static class OpenSrsApiStandIn
{
    public static async Task<WebApplication> StartAsync(string url, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapPost("/{**path}", async (HttpRequest request) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            // Decoded without dropping a byte order mark, because the signature covers it.
            var body = Encoding.UTF8.GetString(buffer.ToArray());
            var xml = Reply(data, request.Headers["X-Username"], request.Headers["X-Signature"], body);
            return Results.Content(xml, "text/xml", Encoding.UTF8);
        });
        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    private static string Reply(JsonObject data, string? username, string? signature, string body)
    {
        var key = (string)data["apiKey"]!;
        if (username != (string?)data["username"] || signature != Md5Hex(Md5Hex(body + key) + key))
        {
            return Envelope(415, "Authentication failed", null);
        }

        Dictionary<string, object> request;
        try
        {
            using var reader = XmlReader.Create(
                new StringReader(body.TrimStart('\uFEFF')),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            request = ReadAssoc(XDocument.Load(reader).Descendants("dt_assoc").First());
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException)
        {
            return Envelope(400, "Request could not be read", null);
        }

        var attributes = request.GetValueOrDefault("attributes") as Dictionary<string, object> ?? [];
        string Attribute(string name) => attributes.GetValueOrDefault(name) as string ?? string.Empty;
        var domains = data["domains"]!.AsArray().Select(d => d!).ToList();
        var action = (request.GetValueOrDefault("action") as string ?? string.Empty).ToUpperInvariant();
        var objectName = (request.GetValueOrDefault("object") as string ?? string.Empty).ToUpperInvariant();

        switch (action, objectName)
        {
            case ("GET_BALANCE", "BALANCE"):
                // hold_balance is always 0.00 here, whatever the account data holds, unlike
                // OpenSRS, which reports the account's own hold.
                return Envelope(200, "Command successful", new Dictionary<string, object>
                {
                    ["balance"] = (string)data["balance"]!,
                    ["hold_balance"] = "0.00"
                });

            case ("LOOKUP", "DOMAIN"):
                var name = Attribute("domain").Trim().ToLowerInvariant();
                var domain = domains.FirstOrDefault(d => string.Equals((string)d["name"]!, name, StringComparison.OrdinalIgnoreCase));
                if (domain is null)
                {
                    return Envelope(210, "Domain available", new Dictionary<string, object> { ["status"] = "available" });
                }

                var details = new Dictionary<string, object>
                {
                    ["status"] = "taken",
                    ["domain"] = name,
                    ["expiredate"] = (string)domain["expires"]!,
                    ["lock_state"] = (bool?)domain["locked"] == true ? "locked" : "unlocked"
                };
                foreach (var (role, contact) in domain["contacts"]?.AsObject() ?? [])
                {
                    foreach (var (field, value) in contact!.AsObject())
                    {
                        details[$"{role}_{field}"] = (string)value!;
                    }
                }

                return Envelope(200, "Command successful", details);

            case ("GET_DOMAINS_BY_EXPIREDATE", "DOMAIN"):
                var from = DateTime.Parse(Attribute("exp_from"), CultureInfo.InvariantCulture);
                var to = DateTime.Parse(Attribute("exp_to"), CultureInfo.InvariantCulture);
                var limit = Math.Clamp(int.TryParse(Attribute("limit"), out var l) ? l : 40, 1, (int?)data["maxPageSize"] ?? 40);
                // Pages are counted as the client counts them, from 0.
                var page = Math.Max(0, int.TryParse(Attribute("page"), out var p) ? p : 0);
                var matching = domains
                    .Select(d => (Name: (string)d["name"]!, Expires: DateTime.Parse((string)d["expires"]!, CultureInfo.InvariantCulture)))
                    .Where(d => d.Expires >= from && d.Expires <= to)
                    .OrderBy(d => d.Expires)
                    .ToList();
                var rows = matching.Skip(page * limit).Take(limit)
                    .Select(d => (object)new Dictionary<string, object>
                    {
                        // The auto-renew and let-expire flags of each row are always N here,
                        // unlike OpenSRS, which reports each domain's own settings.
                        ["name"] = d.Name,
                        ["expiredate"] = d.Expires.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        ["f_auto_renew"] = "N",
                        ["f_let_expire"] = "N"
                    })
                    .ToList();
                return Envelope(200, "Command successful", new Dictionary<string, object>
                {
                    ["exp_domains"] = rows,
                    ["page"] = page.ToString(CultureInfo.InvariantCulture),
                    ["total"] = matching.Count.ToString(CultureInfo.InvariantCulture),
                    ["remainder"] = (page + 1) * limit < matching.Count ? "1" : "0"
                });

            default:
                return Envelope(400, $"Invalid action {action} {objectName}", null);
        }
    }

    private static string Envelope(int code, string text, Dictionary<string, object>? attributes)
    {
        var reply = new Dictionary<string, object>
        {
            ["protocol"] = "XCP",
            ["action"] = "REPLY",
            ["is_success"] = code is >= 200 and < 300 ? "1" : "0",
            ["response_code"] = code.ToString(CultureInfo.InvariantCulture),
            ["response_text"] = text
        };
        if (attributes is not null)
        {
            reply["attributes"] = attributes;
        }

        var document = new XDocument(
            new XElement("OPS_envelope",
                new XElement("header", new XElement("version", "0.9")),
                new XElement("body", new XElement("data_block", Value(reply)))));
        return document.ToString(SaveOptions.DisableFormatting);
    }

    private static object Value(object value) => value switch
    {
        Dictionary<string, object> assoc => new XElement("dt_assoc",
            assoc.Select(item => new XElement("item", new XAttribute("key", item.Key), Value(item.Value)))),
        List<object> array => new XElement("dt_array",
            array.Select((item, index) => new XElement("item", new XAttribute("key", index), Value(item)))),
        _ => value.ToString() ?? string.Empty
    };

    private static Dictionary<string, object> ReadAssoc(XElement assoc) =>
        assoc.Elements("item")
            .Where(item => item.Attribute("key") is not null)
            .GroupBy(item => item.Attribute("key")!.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Element("dt_assoc") is { } nested ? (object)ReadAssoc(nested) : group.Last().Value.Trim(),
                StringComparer.OrdinalIgnoreCase);

    private static string Md5Hex(string value) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
