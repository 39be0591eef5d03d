/*
 * Authenticates agent requests by client certificate, taken either from the TLS connection or from
 * PEM text. The certificate's SHA-256 thumbprint is looked up through IAgentCredentialLookup, and
 * on success the AgentIdentity is cached in HttpContext.Items. Both entry points return true early
 * once Items holds an identity, so later calls on the same request skip the lookup. GetIdentity
 * reads that cached value.
 */
using System.Security.Cryptography.X509Certificates;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Http;

namespace AlreLio.Api.Auth;

internal static class AgentAuthenticationDiagnostics
{
    /// <summary>
    /// Picks the message only from whether a certificate was present; remoteIp does not change the
    /// text.
    /// </summary>
    internal static string DescribeUnauthorizedReason(bool hasTlsClientCertificate, string remoteIp)
    {
        if (hasTlsClientCertificate)
        {
            return "TLS client certificate was presented but is not registered, revoked, or does not match an active agent credential.";
        }

        return "no TLS client certificate on the HTTPS agent listener (check agent ClientCertPath, ClientKeyPath, and ServerUrl).";
    }
}

/// <summary>
/// Authenticates agents via client certificate thumbprint, and resolves
/// the <see cref="AgentIdentity"/> from the <see cref="IAgentCredentialLookup"/>.
/// </summary>
public static class AgentAuthorization
{
    /// <summary>Context.Items key populated by <see cref="TryAuthorizeAsync"/>.</summary>
    public const string HttpContextItemKey = "AgentIdentity";

    /// <summary>Header name for a forwarded client certificate.</summary>
    public const string ForwardedClientCertificateHeader = "X-Forwarded-Client-Certificate";

    public static async Task<bool> TryAuthorizeAsync(
        HttpContext context,
        IAgentCredentialLookup lookup,
        CancellationToken ct = default)
    {
        // A prior successful authorization on this request short-circuits, so no second thumbprint
        // lookup happens.
        if (context.Items.TryGetValue(HttpContextItemKey, out var existing) && existing is AgentIdentity)
        {
            return true;
        }

        var clientCert = context.Connection.ClientCertificate;
        // Without a TLS client certificate this returns false and the lookup is never called.
        return clientCert is not null && await TryAuthorizeCertificateAsync(context, new X509Certificate2(clientCert), lookup, ct)
            .ConfigureAwait(false);
    }

    /// <summary>Authorizes using a client certificate supplied as PEM.</summary>
    public static async Task<bool> TryAuthorizeFromForwardedPemAsync(
        HttpContext context,
        string pem,
        IAgentCredentialLookup lookup,
        CancellationToken ct = default)
    {
        if (context.Items.TryGetValue(HttpContextItemKey, out var existing) && existing is AgentIdentity)
        {
            return true;
        }

        // The parsed certificate is disposed when the method returns, after the awaited check has
        // finished using it.
        using var clientCert = X509Certificate2.CreateFromPem(pem.AsSpan());
        return await TryAuthorizeCertificateAsync(context, clientCert, lookup, ct).ConfigureAwait(false);
    }

    private static async Task<bool> TryAuthorizeCertificateAsync(
        HttpContext context,
        X509Certificate2 clientCert,
        IAgentCredentialLookup lookup,
        CancellationToken ct)
    {
        var thumbprint = PlatformCaCrypto.ComputeThumbprintSha256(clientCert);
        var identity = await lookup.FindByThumbprintAsync(thumbprint, ct).ConfigureAwait(false);
        // An unknown thumbprint rejects the certificate, and nothing is written to Items.
        if (identity is null)
        {
            return false;
        }

        var certClientId = PlatformCaCrypto.TryGetClientIdFromCertificate(clientCert);
        // A client id embedded in the certificate must equal the registered identity's; a
        // certificate carrying none passes on its thumbprint alone.
        if (certClientId.HasValue && certClientId.Value != identity.ClientId)
        {
            return false;
        }

        // Stored only after both checks pass, which the early returns and GetIdentity rely on.
        context.Items[HttpContextItemKey] = identity;
        return true;
    }

    /// <summary>
    /// Null when no authorization succeeded on this request, or when the item holds some other
    /// type.
    /// </summary>
    public static AgentIdentity? GetIdentity(HttpContext context) =>
        context.Items.TryGetValue(HttpContextItemKey, out var value) && value is AgentIdentity identity
            ? identity
            : null;
}
