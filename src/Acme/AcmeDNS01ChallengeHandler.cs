/*
 * Completes dns-01 validation for every authorization in an ACME order, one at a time. For each
 * authorization URL it fetches the authorization, skips it if already valid, and takes the first
 * dns-01 challenge. It then computes the TXT value from the account key and token, and publishes
 * it through the HTTP callback when one is configured or through the presenter in the parent zone
 * otherwise. Next it asks the CA to validate and waits for the authorization to become valid, then
 * removes the record. An exception in any authorization stops the loop, so later authorizations
 * are not processed.
 */
using AlreLio.Acme.Protocol;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme;

public sealed class AcmeDNS01ChallengeHandler(
    IAcmeDNS01ChallengePresenter presenter,
    AcmeDNS01CallbackChallengeHandler callbackHandler,
    ILogger<AcmeDNS01ChallengeHandler> logger)
{
    public async Task CompleteDNS01ChallengesAsync(
        AcmeProtocolClient client,
        AcmeAccountKey accountKey,
        AcmeOrderResponse order,
        string parentDNSName,
        AcmeDNS01CallbackConfig? DNSCallback,
        CancellationToken cancellationToken)
    {
        // An order with no authorizations throws instead of returning with nothing done.
        if (order.Authorizations is null || order.Authorizations.Count == 0)
        {
            throw new InvalidOperationException("ACME order did not include authorizations.");
        }

        foreach (var authorizationUrl in order.Authorizations)
        {
            var authorization = await client.GetAuthorizationAsync(authorizationUrl, cancellationToken).ConfigureAwait(false);
            var identifier = authorization.Identifier?.Value ?? throw new InvalidOperationException("ACME authorization is missing an identifier.");
            // An authorization the CA reuses from an earlier order is already valid and takes no
            // challenge (RFC 8555 7.5.1).
            if (string.Equals(authorization.Status, "valid", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Any other challenge types are ignored; an authorization without dns-01 fails the
            // whole call.
            var challenge = authorization.Challenges?.FirstOrDefault(static c => string.Equals(c.Type, "dns-01", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"ACME authorization for {identifier} has no dns-01 challenge.");

            var challengeUrl = challenge.Url ?? throw new InvalidOperationException("ACME dns-01 challenge is missing a URL.");
            var token = challenge.Token ?? throw new InvalidOperationException("ACME dns-01 challenge is missing a token.");
            // The TXT value is derived from both the token and the account key, so it is tied to
            // this account.
            var validation = accountKey.ComputeDNS01TxtValue(token);

            logger.LogInformation("Presenting ACME DNS-01 for {Identifier} in zone {ParentDnsName}.", identifier, parentDNSName);
            // The same DNSCallback check picks the cleanup path below, so a record is removed
            // through the same channel that published it.
            if (DNSCallback is not null)
            {
                await callbackHandler.PresentAsync(DNSCallback, identifier, validation, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await presenter.PresentAsync(parentDNSName, identifier, validation, cancellationToken).ConfigureAwait(false);
            }

            // The CA is asked to check only after the record is presented. Cleanup waits until the
            // authorization is valid, so the record is still there when the CA looks it up.
            await client.TriggerChallengeAsync(challengeUrl, cancellationToken).ConfigureAwait(false);
            await client.WaitForAuthorizationValidAsync(authorizationUrl, cancellationToken).ConfigureAwait(false);

            // Cleanup errors are logged rather than thrown, so an authorization that is already
            // valid does not fail the order.
            try
            {
                if (DNSCallback is not null)
                {
                    await callbackHandler.CleanupAsync(DNSCallback, identifier, validation, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await presenter.CleanupAsync(parentDNSName, identifier, validation, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception cleanupEx)
            {
                logger.LogWarning(cleanupEx, "ACME DNS-01 cleanup failed for {Identifier} in {ParentDnsName}.", identifier, parentDNSName);
            }
        }
    }
}
