// Stands in for RDAP on loopback: the IANA bootstrap file for domains (data.iana.org/rdap/dns.json)
// and a registry's RDAP server with /domain/{name}, whose "related" link leads to the sponsoring
// registrar's RDAP record of the same domain. The TLDs and the domains (registrar, expiry, status,
// registry and registrar contacts) come from rdap.json; the bootstrap points back at this server.
using System.Text.Json.Nodes;

namespace LoopbackPeers.Rdap;

/// <summary>
/// Reads the data file once; the bootstrap lists all its TLDs under one service whose URL is built
/// from the incoming request's scheme and host, so clients follow it back to this server. A
/// registry lookup, with any trailing dot ignored, answers with registryContacts and a related link
/// to the registrar route, which answers with registrarContacts and no link; unknown names give an
/// RDAP 404 body.
/// </summary>
public static class RdapStandIn
{
    /// <summary>The bootstrap file is served at {url}/dns.json.</summary>
    public static async Task<WebApplication> StartAsync(string url, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapGet("/dns.json", (HttpRequest request) => Results.Json(new JsonObject
        {
            ["version"] = "1.0",
            ["publication"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["services"] = new JsonArray(new JsonArray(
                data["tlds"]!.DeepClone(),
                new JsonArray($"{request.Scheme}://{request.Host}/rdap/")))
        }));
        app.MapGet("/rdap/domain/{name}", (string name, HttpRequest request) =>
            Find(data, name) is { } domain
                ? Rdap(DomainJson(domain, "registryContacts", $"{request.Scheme}://{request.Host}/rdap/registrar/domain/{name}"))
                : NotFound());
        app.MapGet("/rdap/registrar/domain/{name}", (string name) =>
            Find(data, name) is { } domain ? Rdap(DomainJson(domain, "registrarContacts", null)) : NotFound());

        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    private static JsonNode? Find(JsonObject data, string name) =>
        data["domains"]!.AsArray().FirstOrDefault(d =>
            string.Equals((string)d!["name"]!, name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));

    private static IResult Rdap(JsonObject body) => Results.Json(body, contentType: "application/rdap+json");

    private static IResult NotFound() => Results.Json(
        new JsonObject { ["errorCode"] = 404, ["title"] = "Not Found" },
        contentType: "application/rdap+json",
        statusCode: 404);

    private static JsonObject DomainJson(JsonNode domain, string contactsKey, string? relatedHref)
    {
        var entities = new JsonArray(Entity(["registrar"], (string)domain["registrar"]!, null, null));
        foreach (var contact in domain[contactsKey]?.AsArray() ?? [])
        {
            entities.Add(Entity([(string)contact!["role"]!], (string?)contact["fn"], (string?)contact["org"], (string?)contact["email"]));
        }

        var links = new JsonArray();
        if (relatedHref is not null)
        {
            links.Add(new JsonObject { ["rel"] = "related", ["type"] = "application/rdap+json", ["href"] = relatedHref });
        }

        return new JsonObject
        {
            ["objectClassName"] = "domain",
            ["ldhName"] = ((string)domain["name"]!).ToUpperInvariant(),
            ["status"] = domain["status"]!.DeepClone(),
            ["events"] = new JsonArray(new JsonObject { ["eventAction"] = "expiration", ["eventDate"] = (string)domain["expires"]! }),
            ["entities"] = entities,
            ["links"] = links
        };
    }

    private static JsonObject Entity(string[] roles, string? fn, string? org, string? email)
    {
        var properties = new JsonArray(new JsonArray("version", new JsonObject(), "text", "4.0"));
        foreach (var (name, value) in new[] { ("fn", fn), ("org", org), ("email", email) })
        {
            if (value is not null)
            {
                properties.Add(new JsonArray(name, new JsonObject(), "text", value));
            }
        }

        return new JsonObject
        {
            ["objectClassName"] = "entity",
            ["roles"] = new JsonArray(roles.Select(r => (JsonNode)r).ToArray()),
            ["vcardArray"] = new JsonArray("vcard", properties)
        };
    }
}
