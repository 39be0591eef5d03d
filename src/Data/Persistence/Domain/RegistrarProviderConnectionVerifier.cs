/*
 * Checks registrar credentials against OpenSRS, taken either from explicit values or from a stored
 * provider record, without saving anything. Both public methods build OpenSrsCredentials and pass
 * them to VerifyProviderAsync. That method rejects any provider type other than OpenSrs, then
 * either looks up a test domain or runs a plain credentials test. OpenSRS auth, not-found and
 * request failures are rethrown as ArgumentException with the original message.
 */
using AlreLio.DomainRegistration.OpenSrs;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Tests registrar provider credentials without persisting mutations.
/// </summary>
public sealed class RegistrarProviderConnectionVerifier : IRegistrarProviderConnectionVerifier
{
    private readonly IOpenSrsClient _openSrsClient;
    private readonly ICatalogueRegistrarProviderMutationService _catalogue;

    public RegistrarProviderConnectionVerifier(
        IOpenSrsClient openSrsClient,
        ICatalogueRegistrarProviderMutationService catalogue)
    {
        _openSrsClient = openSrsClient;
        _catalogue = catalogue;
    }

    public async Task VerifyAsync(
        RegistrarProviderType providerType,
        string resellerUsername,
        string environmentKind,
        string serverAddress,
        string apiKey,
        string? testDnsName,
        CancellationToken ct = default)
    {
        // Raw input is parsed and normalized here; the stored path uses the record's values as
        // they are.
        var credentials = new OpenSrsCredentials(
            resellerUsername,
            apiKey,
            RegistrarProviderValidation.ParseEnvironmentKind(environmentKind),
            RegistrarProviderValidation.NormalizeServerAddress(serverAddress));

        await VerifyProviderAsync(providerType, credentials, testDnsName, ct).ConfigureAwait(false);
    }

    public async Task VerifyStoredAsync(
        RegistrarProviderEntity provider,
        string? overrideApiKey,
        string? testDnsName,
        CancellationToken ct = default)
    {
        // A non-blank override key wins; otherwise the stored credential is decrypted.
        var apiKey = overrideApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = await _catalogue.GetDecryptedCredentialAsync(provider.Id, ct).ConfigureAwait(false);
        }

        // Fails when neither the override nor the stored credential yields a key.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("apiKey is required.");
        }

        var credentials = new OpenSrsCredentials(
            provider.ResellerUsername,
            apiKey,
            provider.EnvironmentKind,
            provider.ServerAddress);

        await VerifyProviderAsync(provider.ProviderType, credentials, testDnsName, ct).ConfigureAwait(false);
    }

    private async Task VerifyProviderAsync(
        RegistrarProviderType providerType,
        OpenSrsCredentials credentials,
        string? testDnsName,
        CancellationToken ct)
    {
        if (providerType != RegistrarProviderType.OpenSrs)
        {
            throw new ArgumentException("providerType must be one of: opensrs.");
        }

        // Only the three OpenSRS exception types are translated; any other exception, including
        // cancellation, propagates unchanged.
        try
        {
            // With a test name, a successful lookup proves both the credentials and the domain; a
            // missing domain becomes an ArgumentException.
            if (!string.IsNullOrWhiteSpace(testDnsName))
            {
                await _openSrsClient.LookupDomainAsync(credentials, testDnsName.Trim(), ct).ConfigureAwait(false);
                // Returning here skips the plain credentials test.
                return;
            }

            await _openSrsClient.TestCredentialsAsync(credentials, ct).ConfigureAwait(false);
        }
        catch (OpenSrsAuthException ex)
        {
            throw new ArgumentException(ex.Message, ex);
        }
        catch (OpenSrsDomainNotFoundException ex)
        {
            throw new ArgumentException(ex.Message, ex);
        }
        catch (OpenSrsRequestException ex)
        {
            throw new ArgumentException(ex.Message, ex);
        }
    }
}
