/*
 * Talks to the OpenSRS reseller API over HTTP. Each public operation checks the credentials,
 * builds an XML envelope, signs it and POSTs it through SendRawAsync, then turns the reply into a
 * result or a typed exception. TestCredentialsAsync and LookupDomainAsync go through SendAsync,
 * which parses the body into a code, text and attributes. ListDomainsAsync instead pages through
 * raw bodies with a separate page parser. ThrowLookupFailure sorts failures into authentication,
 * domain-not-found and general request exceptions. Lookup replies are mapped by trying several
 * attribute key spellings in turn for each field.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using AlreLio.DomainRegistration.Registry;
using AlreLio.DomainRegistration.Registry.Rdap;
using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration.OpenSrs;

/// <summary>
/// Credentials are passed in with every call rather than stored, so one instance can work against
/// different reseller accounts.
/// </summary>
public sealed class OpenSrsClient : IOpenSrsClient
{
    /// <summary>
    /// Supplies the named client that SendRawAsync asks for on every request.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<OpenSrsClient> _logger;

    public OpenSrsClient(IHttpClientFactory httpClientFactory, ILogger<OpenSrsClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Sends a balance query only to prove the login works. Any reply not flagged as success by the
    /// parser goes to EnsureSuccess and is thrown, so returning normally means the registrar
    /// accepted the credentials.
    /// </summary>
    public async Task TestCredentialsAsync(OpenSrsCredentials credentials, CancellationToken ct = default)
    {
        ValidateCredentials(credentials);
        var xml = OpenSrsOpsEnvelopeBuilder.Build("get_balance", "balance");
        var response = await SendAsync(credentials, xml, ct).ConfigureAwait(false);
        EnsureSuccess(response, "Registrar credentials could not be verified.");
    }

    public async Task<OpenSrsDomainInfo> LookupDomainAsync(
        OpenSrsCredentials credentials,
        string dnsName,
        CancellationToken ct = default)
    {
        ValidateCredentials(credentials);
        // The normalized name is used in the request, in error messages and as the name on the
        // returned info, rather than the raw argument.
        var normalized = DomainNameHelper.NormalizeDnsName(dnsName);
        var xml = OpenSrsOpsEnvelopeBuilder.Build(
            "LOOKUP",
            "DOMAIN",
            new Dictionary<string, string> { ["domain"] = normalized });

        var response = await SendAsync(credentials, xml, ct).ConfigureAwait(false);
        // Uses the lookup code list rather than IsSuccess, so codes 211, 221 and 485 also pass on
        // to the mapping below. Every other code is thrown by ThrowLookupFailure.
        EnsureLookupSuccess(response, normalized, "Domain lookup failed for \"" + normalized + "\".");

        // 210 passes EnsureLookupSuccess but means the domain is available, so the account holds
        // no record of it.
        if (response.ResponseCode == 210)
            throw new OpenSrsDomainNotFoundException(normalized);

        return MapDomainInfo(normalized, response);
    }

    public async Task<IReadOnlyList<OpenSrsDomainListItem>> ListDomainsAsync(
        OpenSrsCredentials credentials,
        CancellationToken ct = default)
    {
        ValidateCredentials(credentials);

        // The query covers expiry dates from ten years before to fifteen years after the current
        // UTC date, both sent as yyyy-MM-dd.
        var today = DateTime.UtcNow;
        const int yearsBack = 10;
        const int yearsForward = 15;
        const int pageSize = 100;
        var expFrom = today.AddYears(-yearsBack).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var expTo = today.AddYears(yearsForward).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Keyed case-insensitively by name, so a domain seen on more than one page appears once,
        // with the later page's item replacing the earlier one.
        var all = new Dictionary<string, OpenSrsDomainListItem>(StringComparer.OrdinalIgnoreCase);
        var page = 0;
        // Pages are numbered from zero. Each pass asks for up to pageSize items and stops only
        // when the page parser reports no further pages.
        while (true)
        {
            // Lets cancellation take effect between page requests as well as inside them.
            ct.ThrowIfCancellationRequested();
            var xml = OpenSrsOpsEnvelopeBuilder.Build(
                "get_domains_by_expiredate",
                "DOMAIN",
                new Dictionary<string, string>
                {
                    ["exp_from"] = expFrom,
                    ["exp_to"] = expTo,
                    ["limit"] = pageSize.ToString(CultureInfo.InvariantCulture),
                    ["page"] = page.ToString(CultureInfo.InvariantCulture)
                });

            // Goes through SendRawAsync, so the body is not run through Parse or EnsureSuccess
            // here; the page parser receives the raw text.
            var pageResponse = OpenSrsOpsEnvelopeParser.ParseDomainListPage(
                await SendRawAsync(credentials, xml, ct).ConfigureAwait(false));

            foreach (var item in pageResponse.Items)
                all[item.DNSName] = item;

            if (!pageResponse.HasMorePages)
                break;

            page++;
        }

        // Sorted case-insensitively by name because dictionary enumeration order is not defined.
        return all.Values.OrderBy(x => x.DNSName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// POSTs the envelope and returns the body text. Transport failures and non-2xx statuses both
    /// become OpenSrsRequestException with generic wording, and details reach only the debug log.
    /// </summary>
    private async Task<string> SendRawAsync(
        OpenSrsCredentials credentials,
        string xml,
        CancellationToken ct)
    {
        var endpoint = OpenSrsEndpoints.Resolve(credentials.EnvironmentKind, credentials.EndpointOverride);
        // The signature covers the exact xml string placed in the body, so the envelope must not
        // change after this point.
        var signature = OpenSrsSignature.Compute(xml, credentials.ApiKey);

        var client = _httpClientFactory.CreateClient("DomainRegistration.OpenSrs");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(xml, Encoding.UTF8, "text/xml")
        };
        // The username and signature headers authenticate the request; TryAddWithoutValidation
        // adds the values as given.
        request.Headers.TryAddWithoutValidation("X-Username", credentials.ResellerUsername);
        request.Headers.TryAddWithoutValidation("X-Signature", signature);
        // Replaces the content type set by StringContent, which carries a charset parameter, with
        // plain text/xml.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");

        HttpResponseMessage httpResponse;
        // The filter lets OperationCanceledException escape only when the caller's token was
        // cancelled. A timeout or other cancellation with an uncancelled token is wrapped like any
        // other transport failure.
        try
        {
            httpResponse = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "OpenSRS request failed for endpoint {Endpoint}.", endpoint);
            throw new OpenSrsRequestException(
                "Could not reach the registrar. Check the endpoint and network connectivity.");
        }

        var body = await httpResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogDebug(
                "OpenSRS HTTP {StatusCode} from {Endpoint}.",
                (int)httpResponse.StatusCode,
                endpoint);
            // The HTTP status code goes only to the debug log. Unlike registrar-level failures in
            // ThrowLookupFailure, this exception carries no code.
            throw new OpenSrsRequestException(
                "The registrar rejected the request. Try again later.");
        }

        return body;
    }

    /// <summary>
    /// Returns the parsed reply without judging it; each caller applies its own success rule.
    /// </summary>
    private async Task<OpenSrsOpsResponse> SendAsync(
        OpenSrsCredentials credentials,
        string xml,
        CancellationToken ct)
    {
        var body = await SendRawAsync(credentials, xml, ct).ConfigureAwait(false);
        return OpenSrsOpsEnvelopeParser.Parse(body);
    }

    /// <summary>
    /// Runs before any network call. A blank username, API key or environment each throws
    /// ArgumentException; EndpointOverride may be null.
    /// </summary>
    private static void ValidateCredentials(OpenSrsCredentials credentials)
    {
        if (string.IsNullOrWhiteSpace(credentials.ResellerUsername))
            throw new ArgumentException("Reseller username is required.", nameof(credentials));

        if (string.IsNullOrWhiteSpace(credentials.ApiKey))
            throw new ArgumentException("API key is required.", nameof(credentials));

        if (string.IsNullOrWhiteSpace(credentials.EnvironmentKind))
            throw new ArgumentException("Environment is required.", nameof(credentials));
    }

    /// <summary>
    /// Used for non-lookup calls, where the parser's IsSuccess flag decides. Failures share the
    /// lookup mapping but have no domain name to fall back on.
    /// </summary>
    private static void EnsureSuccess(OpenSrsOpsResponse response, string fallbackMessage)
    {
        if (response.IsSuccess)
            return;

        ThrowLookupFailure(response, dnsName: null, fallbackMessage);
    }

    private static void EnsureLookupSuccess(OpenSrsOpsResponse response, string dnsName, string fallbackMessage)
    {
        if (IsLookupSuccess(response.ResponseCode))
            return;

        ThrowLookupFailure(response, dnsName, fallbackMessage);
    }

    /// <summary>
    /// Always throws, and the order of checks matters. Codes 401, 410 and 415 are auth failures
    /// before the text is searched for not-found phrases. Anything left is a request failure
    /// carrying the code. Example: code 415 with text mentioning a signature throws
    /// OpenSrsAuthException with the credential hint from MapOperatorMessage.
    /// </summary>
    private static void ThrowLookupFailure(OpenSrsOpsResponse response, string? dnsName, string fallbackMessage)
    {
        var message = MapOperatorMessage(response) ?? fallbackMessage;
        if (response.ResponseCode is 401 or 410 or 415)
            throw new OpenSrsAuthException(message);

        if (IsDomainNotFound(response))
        {
            // The reported name prefers the reply's domain attribute, then its name attribute,
            // then the requested name. When none exists, as in TestCredentialsAsync, it is the
            // literal word domain.
            throw new OpenSrsDomainNotFoundException(
                response.Attributes.GetValueOrDefault("domain")
                ?? response.Attributes.GetValueOrDefault("name")
                ?? dnsName
                ?? "domain");
        }

        throw new OpenSrsRequestException(message, response.ResponseCode);
    }

    private static bool IsLookupSuccess(int? responseCode)
    {
        return responseCode is 200 or 210 or 211 or 221 or 485;
    }

    private static bool IsDomainNotFound(OpenSrsOpsResponse response)
    {
        // Null text counts as empty, so a reply without text never counts as not found.
        var text = response.ResponseText ?? string.Empty;
        return text.Contains("domain not found", StringComparison.OrdinalIgnoreCase)
               || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Object not found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for blank text so the caller's fallback message is used. Text naming an IP,
    /// authentication or signature problem is swapped for one credential hint. Other text passes
    /// through trimmed.
    /// </summary>
    private static string? MapOperatorMessage(OpenSrsOpsResponse response)
    {
        var text = response.ResponseText?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (text.Contains("invalid ip", StringComparison.OrdinalIgnoreCase)
            || text.Contains("authentication", StringComparison.OrdinalIgnoreCase)
            || text.Contains("signature", StringComparison.OrdinalIgnoreCase))
            return "Registrar credentials were rejected. Check the reseller username, API key, and IP allow list.";

        return text;
    }

    private static OpenSrsDomainInfo MapDomainInfo(string dnsName, OpenSrsOpsResponse response)
    {
        var attrs = response.Attributes;
        // First takes the first non-blank key in list order, so expiredate wins over the other
        // spellings when several are present.
        var expires = ParseExpiry(First(attrs, "expiredate", "expiry_date", "registry_expiredate", "expire_date"));
        // The status attribute is tried before the lock attributes; see ParseTransferLock.
        var lockKind = ParseTransferLock(
            First(attrs, "lock_state", "transfer_lock", "lock_status"),
            First(attrs, "status"));

        // Contacts come out in registrant, administrative, technical, billing order, and each is
        // added only when the reply has data for it.
        var contacts = new List<OpenSrsContactInfo>();
        AddContact(contacts, "registrant", attrs, "owner");
        AddContact(contacts, "administrative", attrs, "admin");
        AddContact(contacts, "technical", attrs, "tech");
        AddContact(contacts, "billing", attrs, "billing");

        return new OpenSrsDomainInfo(dnsName, expires, lockKind, contacts);
    }

    private static void AddContact(
        List<OpenSrsContactInfo> contacts,
        string role,
        IReadOnlyDictionary<string, string> attrs,
        string prefix)
    {
        var email = First(attrs, prefix + "_email", prefix + "_contact_email");
        var org = First(attrs, prefix + "_org_name", prefix + "_organization");
        // Only one name key is kept: when both first and last name are present, name holds the
        // first name alone.
        var name = First(attrs, prefix + "_first_name", prefix + "_last_name", prefix + "_name");
        // A role with no email, organisation or name is left out rather than added empty.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(org) && string.IsNullOrWhiteSpace(name))
            return;

        contacts.Add(new OpenSrsContactInfo(role, email, org, name));
    }

    /// <summary>
    /// Values are trimmed, and whitespace-only values count as missing and move on to the next key.
    /// Null means no key had a usable value.
    /// </summary>
    private static string? First(IReadOnlyDictionary<string, string> attrs, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (attrs.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Tries the general parser first, then fixed formats. Both assume UTC when no zone is given
    /// and return a UTC-kinded value. Unparsable text gives null instead of throwing.
    /// </summary>
    private static DateTime? ParseExpiry(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        if (DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return parsed;
        }

        var formats = new[] { "yyyy/MM/dd", "yyyy-MM-dd", "dd-MMM-yyyy", "yyyy-MM-dd HH:mm:ss" };
        if (DateTime.TryParseExact(
                raw,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Status text wins whenever TransferLockParser gets anything but unknown from it. Otherwise
    /// the lock attribute decides between on, off and unknown.
    /// </summary>
    private static string ParseTransferLock(string? lockState, string? status)
    {
        if (!string.IsNullOrWhiteSpace(status))
        {
            var fromStatus = TransferLockParser.ParseFromWhoisStatusText(status);
            if (fromStatus != "unknown")
                return fromStatus;
        }

        if (string.IsNullOrWhiteSpace(lockState))
            return "unknown";

        // Checked before lock because unlocked contains lock: unlocked gives off, locked gives on,
        // and text with neither word gives unknown.
        if (lockState.Contains("unlock", StringComparison.OrdinalIgnoreCase))
            return "off";

        if (lockState.Contains("lock", StringComparison.OrdinalIgnoreCase))
            return "on";

        return "unknown";
    }
}
