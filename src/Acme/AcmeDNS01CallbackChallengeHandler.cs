/*
 * Hands creation and removal of the dns-01 TXT record to an external HTTP endpoint. PresentAsync
 * and CleanupAsync both call PostAsync and differ only in the action string, "present" or
 * "cleanup". PostAsync sends JSON with the action, domain and validation value, plus the
 * configured token in the X-Acme-Dns-Token header. A non-success status is logged with its
 * response body and thrown as InvalidOperationException, so the info log after the call only runs
 * on success.
 */
using AlreLio.Shared.Persistence.Certificate;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme;

public sealed class AcmeDNS01CallbackChallengeHandler(IHttpClientFactory httpClientFactory, ILogger<AcmeDNS01CallbackChallengeHandler> logger)
{
    public async Task PresentAsync(AcmeDNS01CallbackConfig callback, string challengeDomain, string validation, CancellationToken cancellationToken)
    {
        await PostAsync(callback, "present", challengeDomain, validation, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("ACME DNS-01 callback present completed for {Domain}.", challengeDomain);
    }

    public async Task CleanupAsync(AcmeDNS01CallbackConfig callback, string challengeDomain, string validation, CancellationToken cancellationToken)
    {
        await PostAsync(callback, "cleanup", challengeDomain, validation, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("ACME DNS-01 callback cleanup completed for {Domain}.", challengeDomain);
    }

    private async Task PostAsync(AcmeDNS01CallbackConfig callback, string action, string domain, string validation, CancellationToken cancellationToken)
    {
        // Each call takes a fresh client from the factory.
        using var http = httpClientFactory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, callback.CallbackUrl);
        // The token is added without header-format checking.
        request.Headers.TryAddWithoutValidation("X-Acme-Dns-Token", callback.Token);
        // A null media type lets JsonContent use its default JSON content type. The serializer
        // options come from the source-generated context.
        request.Content = JsonContent.Create(
            new AcmeDNS01HookRequest { Action = action, Domain = domain, Validation = validation },
            mediaType: null,
            options: AcmeDNS01HookRequestJsonContext.Default.Options);

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The response body is read only on failure, and it goes into the log but not into the
        // exception message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        logger.LogError("ACME DNS-01 callback {Action} failed for {Domain} with HTTP {StatusCode}: {Body}", action, domain, (int)response.StatusCode, body);
        throw new InvalidOperationException("The ACME DNS challenge callback failed. Check DNS providers on the alrelio host.");
    }
}
