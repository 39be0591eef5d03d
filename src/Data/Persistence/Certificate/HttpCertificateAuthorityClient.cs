/*
 * Orders a certificate from an external certificate authority over HTTP and stores the issued PEM
 * files in the per-request storage folder. IssueAsync first loads and decrypts an optional
 * credential from the database. It then builds the order, which opens a DNS-01 session and passes
 * its callback URL to the authority, and posts it. While the status is pending or processing, it
 * polls every two seconds for up to thirty minutes. Once the order is issued, ConfirmIssuedAsync
 * downloads the bundle and PersistCertificateBundleAsync writes cert, fullchain, chain and private
 * key files. Handled failures are logged and returned through Fail as a result with a fixed
 * message rather than thrown.
 */
using System.Net.Http.Json;
using AlreLio.Acme;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Kmc;
using AlreLio.Shared.CaHttp;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Calls an external certificate authority over HTTP.
/// </summary>
public sealed class HttpCertificateAuthorityClient
{
    /// <summary>Named <see cref="System.Net.Http.HttpClient"/> used for CA API calls.</summary>
    public const string HttpClientName = "HttpCertificateAuthorityClient";

    private readonly System.Net.Http.IHttpClientFactory httpClientFactory;
    private readonly IAlreLioConfigurationService configuration;
    private readonly IAcmeStoragePaths acmeStoragePaths;
    /// <summary>
    /// BuildOrderRequest creates one session per order in this store and sends its token to the
    /// authority together with the callback URL.
    /// </summary>
    private readonly AcmeDNS01SessionStore dnsSessions;
    private readonly ILogger<HttpCertificateAuthorityClient> logger;

    public HttpCertificateAuthorityClient(
        System.Net.Http.IHttpClientFactory httpClientFactory,
        IAlreLioConfigurationService configuration,
        IAcmeStoragePaths acmeStoragePaths,
        AcmeDNS01SessionStore DNSSessions,
        ILogger<HttpCertificateAuthorityClient> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.configuration = configuration;
        this.acmeStoragePaths = acmeStoragePaths;
        this.dnsSessions = DNSSessions;
        this.logger = logger;
    }

    /// <summary>Submits a certificate order to the external CA and persists the leaf/chain into AlreLio storage layout.</summary>
    public async Task<CaIssuanceResult> IssueAsync(
        Guid requestId,
        AlreLioDbContext db,
        IKeyManagementCore kmc,
        string apiBaseUrl,
        string configJson,
        bool staging,
        Guid? idCredentialSecret,
        EffectiveTlsCertificate binding,
        string csrPem,
        CancellationToken ct)
    {
        // A blank URL fails before any database lookup, session creation or HTTP call.
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return Fail("CA backend API base URL is not configured.");
        }

        // Trimming prevents a double slash: a base ending in '/' would otherwise yield
        // '//v1/certificate-orders' once routes are appended.
        string baseUrl = apiBaseUrl.TrimEnd('/');
        CaProfileBackendConfig backendConfig = CaProfileBackendConfig.Parse(configJson);
        string? credential = null;
        // With no secret id, the credential stays null and ApplyAuth sends no auth header. A
        // secret id whose row is missing fails instead of sending the order without credentials.
        if (idCredentialSecret.HasValue)
        {
            EncryptedSecretEntity? secretRow = await db.EncryptedSecrets.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == idCredentialSecret.Value, ct).ConfigureAwait(false);
            if (secretRow is null)
            {
                return Fail("CA backend credential secret is missing.");
            }

            credential = EncryptedSecretFactory.DecryptUtf8(secretRow, kmc);
        }

        // Building the order also creates the DNS-01 session, so the session exists before the
        // authority is contacted.
        CreateCertificateOrderRequest createBody = BuildOrderRequest(binding, csrPem, staging);

        // Backend config may override the client timeout.
        System.Net.Http.HttpClient client = httpClientFactory.CreateClient(HttpClientName);
        // Only a positive value is applied; zero, negative or absent values keep the timeout
        // configured for the named client.
        if (backendConfig.TimeoutSeconds is int timeoutSeconds && timeoutSeconds > 0)
        {
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        using System.Net.Http.HttpRequestMessage createRequest =
            new(System.Net.Http.HttpMethod.Post, baseUrl + "/v1/certificate-orders");
        // The same auth header logic runs on the create, poll and download requests.
        ApplyAuth(createRequest, backendConfig, credential);
        createRequest.Content = JsonContent.Create(createBody, CaHttpJsonContext.Default.CreateCertificateOrderRequest);

        System.Net.Http.HttpResponseMessage createResponse;
        try
        {
            createResponse = await client.SendAsync(createRequest, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CA HTTP create order failed for {BaseUrl}", baseUrl);
            return Fail("Could not reach the certificate authority HTTP API. Check the backend URL and network.");
        }

        // The error body is read only so its length can be logged; its content is neither logged
        // nor passed back to the caller.
        if (!createResponse.IsSuccessStatusCode)
        {
            string errorBody = await createResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            logger.LogWarning("CA HTTP create order returned {StatusCode} from {BaseUrl}. Body length {Length}.",
                (int)createResponse.StatusCode, baseUrl, errorBody.Length);
            return Fail("The certificate authority rejected the order.");
        }

        CertificateOrderResponse? order;
        try
        {
            order = await createResponse.Content.ReadFromJsonAsync(
                CaHttpJsonContext.Default.CertificateOrderResponse, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CA HTTP create order response was not valid JSON from {BaseUrl}", baseUrl);
            return Fail("The certificate authority returned an invalid response.");
        }

        // The order id is required because every later poll and download route is built from it.
        if (order is null || string.IsNullOrWhiteSpace(order.OrderId))
        {
            return Fail("The certificate authority did not return an order identifier.");
        }

        // Poll until the authority finishes or times out (DNS propagation can take several minutes).
        DateTime deadline = DateTime.UtcNow.AddMinutes(30);
        while (DateTime.UtcNow < deadline)
        {
            // Status is checked before any delay, so an order already issued in the create
            // response downloads at once. All status comparisons ignore case.
            if (string.Equals(order.Status, "issued", StringComparison.OrdinalIgnoreCase))
            {
                return await ConfirmIssuedAsync(client, baseUrl, backendConfig, credential, order.OrderId, requestId,
                    binding.PrimaryDNSName, csrPem, ct).ConfigureAwait(false);
            }

            if (string.Equals(order.Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(order.StatusDescription ?? "Certificate authority reported order failure.");
            }

            // A null or unrecognised status ends the loop at once instead of polling until the
            // deadline.
            if (!IsActiveStatus(order.Status))
            {
                return Fail(order.StatusDescription ?? "Certificate authority returned an unexpected order status.");
            }

            // Cancellation makes Task.Delay throw, so a cancelled token propagates as an exception
            // rather than a Fail result. Errors thrown by PollOrderAsync are not caught here
            // either.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            order = await PollOrderAsync(client, baseUrl, backendConfig, credential, order.OrderId, ct)
                .ConfigureAwait(false);
            // A non-success poll response ends issuance immediately; it is not retried.
            if (order is null)
            {
                return Fail("Could not read certificate order status from the authority.");
            }
        }

        // Reached only when the deadline passes while the status is still pending or processing.
        return Fail("Timed out waiting for the certificate authority to complete the order.");
    }

    /// <summary>Fetches PEM bundle from the authority and writes the standard AlreLio certificate files.</summary>
    private async Task<CaIssuanceResult> ConfirmIssuedAsync(
        System.Net.Http.HttpClient client,
        string baseUrl,
        CaProfileBackendConfig backendConfig,
        string? credential,
        string orderId,
        Guid requestId,
        string primaryDNSName,
        string csrPem,
        CancellationToken ct)
    {
        using System.Net.Http.HttpRequestMessage request =
            new(System.Net.Http.HttpMethod.Get, baseUrl + CaHttpRoutes.CertificateOrderCertificate(orderId));
        // The same credential and header settings as the create request are reused for the
        // download.
        ApplyAuth(request, backendConfig, credential);

        System.Net.Http.HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CA HTTP download failed for order {OrderId}", orderId);
            return Fail("Could not download the issued certificate from the authority.");
        }

        // A non-success download status is not logged and gives a generic failure.
        if (!response.IsSuccessStatusCode)
        {
            return Fail("The certificate authority did not provide the issued certificate bundle.");
        }

        CertificateBundleResponse? bundle = await response.Content.ReadFromJsonAsync(
            CaHttpJsonContext.Default.CertificateBundleResponse, ct).ConfigureAwait(false);
        if (bundle is null || string.IsNullOrWhiteSpace(bundle.CertificatePem))
        {
            return Fail("The certificate authority returned an empty certificate bundle.");
        }

        // Any write error is logged and reported as a failure; files written before the error stay
        // in the folder.
        try
        {
            await PersistCertificateBundleAsync(requestId, primaryDNSName, bundle, csrPem, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CA HTTP bundle persistence failed for order {OrderId}", orderId);
            return Fail("The issued certificate could not be stored on the alrelio.");
        }

        return new CaIssuanceResult { Succeeded = true };
    }

    /// <summary>Writes PEM bundle files into the shared ACME certificate storage directory.</summary>
    private async Task PersistCertificateBundleAsync(
        Guid requestId,
        string primaryDNSName,
        CertificateBundleResponse bundle,
        string csrPem,
        CancellationToken ct)
    {
        // The result decides below whether privkey.pem is written or an existing one is deleted.
        bool clientSuppliedIssuance =
            CertificatePrivateKeyRetention.IsClientSuppliedIssuance(csrPem, null);

        // The folder is built from the primary DNS name and request id, then resolved under the
        // ACME storage root. CreateDirectory does nothing if the folder already exists.
        string certificatesVirtualRelativePath =
            CertificateStoragePaths.BuildRelativePath(primaryDNSName, requestId);
        string storageDir = CertificateStoragePaths.ResolveAbsoluteDirectory(
            acmeStoragePaths.GetResolvedStoragePath(), certificatesVirtualRelativePath);
        Directory.CreateDirectory(storageDir);

        // Each file is trimmed of trailing whitespace and given exactly one newline, so a PEM
        // ending in two newlines is saved with one.
        await File.WriteAllTextAsync(Path.Combine(storageDir, "cert.pem"), bundle.CertificatePem.TrimEnd() + "\n", ct)
            .ConfigureAwait(false);
        // When the authority sends no full chain, the leaf alone is written as fullchain.pem, so
        // that file is always produced alongside cert.pem.
        string fullChain = !string.IsNullOrWhiteSpace(bundle.FullChainPem)
            ? bundle.FullChainPem
            : bundle.CertificatePem;
        await File.WriteAllTextAsync(Path.Combine(storageDir, "fullchain.pem"), fullChain.TrimEnd() + "\n", ct)
            .ConfigureAwait(false);
        // chain.pem is written only when the bundle carries a chain; otherwise nothing is written
        // or removed for it.
        if (!string.IsNullOrWhiteSpace(bundle.ChainPem))
        {
            await File.WriteAllTextAsync(Path.Combine(storageDir, "chain.pem"), bundle.ChainPem.TrimEnd() + "\n", ct)
                .ConfigureAwait(false);
        }

        // Client-supplied uploads: never persist PrivateKeyPem.
        if (!clientSuppliedIssuance && !string.IsNullOrWhiteSpace(bundle.PrivateKeyPem))
        {
            await File.WriteAllTextAsync(Path.Combine(storageDir, "privkey.pem"),
                bundle.PrivateKeyPem.TrimEnd() + "\n", ct).ConfigureAwait(false);
        }
        else if (clientSuppliedIssuance)
        {
            // A privkey.pem already present in the folder is deleted even though this bundle
            // carries none. When issuance is not client-supplied and the bundle has no key,
            // neither this branch nor the write runs.
            string stalePrivateKeyPath = Path.Combine(storageDir, "privkey.pem");
            if (File.Exists(stalePrivateKeyPath))
            {
                File.Delete(stalePrivateKeyPath);
                logger.LogInformation(
                    "Removed privkey.pem from alrelio storage for client-supplied certificate {PrimaryDNSName}.",
                    primaryDNSName);
            }
        }
    }

    /// <summary>Re-reads order status while the authority resolves DNS challenges.</summary>
    private static async Task<CertificateOrderResponse?> PollOrderAsync(
        System.Net.Http.HttpClient client,
        string baseUrl,
        CaProfileBackendConfig backendConfig,
        string? credential,
        string orderId,
        CancellationToken ct)
    {
        using System.Net.Http.HttpRequestMessage request =
            new(System.Net.Http.HttpMethod.Get, baseUrl + CaHttpRoutes.CertificateOrder(orderId));
        ApplyAuth(request, backendConfig, credential);
        // Unlike the create request, network errors here are not caught and propagate to
        // IssueAsync's caller.
        System.Net.Http.HttpResponseMessage response = await client.SendAsync(request, ct).ConfigureAwait(false);
        // Returning null makes IssueAsync fail immediately with a read-status error.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync(
            CaHttpJsonContext.Default.CertificateOrderResponse, ct).ConfigureAwait(false);
    }

    /// <summary>Builds the CA API request, including AlreLio's DNS challenge callback URL.</summary>
    private CreateCertificateOrderRequest BuildOrderRequest(
        EffectiveTlsCertificate binding,
        string csrPem,
        bool staging)
    {
        // Configuration is loaded for each order so the callback uses the currently configured web
        // port.
        AppConfig alreLioConfig = configuration.LoadConfiguration();
        // The session is keyed by the parent domain and primary DNS name; its token travels in the
        // callback block of the order.
        string token = dnsSessions.CreateSession(binding.ParentDNSDomainName, binding.PrimaryDNSName);
        // Callback targets the loopback address on the alrelio's own web port, so the
        // authority's challenge helper must run on the same host.
        string callbackUrl = $"http://127.0.0.1:{alreLioConfig.WebServer.Port}/v1/api/internal/acme/dns-01";

        return new CreateCertificateOrderRequest
        {
            CommonName = binding.PrimaryDNSName,
            SubjectAlternativeNames = binding.SubjectAlternativeNames,
            Email = binding.Email,
            CertificateSigningRequest = csrPem,
            Staging = staging,
            DNSChallengeCallback = new CaDNSChallengeCallbackRequest
            {
                ParentDNSName = binding.ParentDNSDomainName,
                CallbackUrl = callbackUrl,
                Token = token
            }
        };
    }

    /// <summary>Applies the API token from the decrypted credential secret.</summary>
    private static void ApplyAuth(
        System.Net.Http.HttpRequestMessage request,
        CaProfileBackendConfig config,
        string? credential)
    {
        // With no credential, the request is sent without any auth header.
        if (string.IsNullOrWhiteSpace(credential))
        {
            return;
        }

        // Defaults to the Authorization header. With scheme "Bearer " and credential "abc" the
        // value is "Bearer abc"; with no scheme, the raw credential is sent.
        string header = string.IsNullOrWhiteSpace(config.AuthHeaderName) ? "Authorization" : config.AuthHeaderName;
        string value = string.IsNullOrWhiteSpace(config.AuthScheme)
            ? credential
            : $"{config.AuthScheme.TrimEnd()} {credential}".Trim();
        // TryAddWithoutValidation lets custom header names and non-standard values through without
        // format checks.
        request.Headers.TryAddWithoutValidation(header, value);
    }

    /// <summary>True when DNS challenges are queued or being validated.</summary>
    private static bool IsActiveStatus(string? status) =>
        string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, "processing", StringComparison.OrdinalIgnoreCase);

    /// <summary>Creates a failed <see cref="CaIssuanceResult"/> with a safe client-facing message.</summary>
    private static CaIssuanceResult Fail(string message) => new() { Succeeded = false, ErrorMessage = message };
}
