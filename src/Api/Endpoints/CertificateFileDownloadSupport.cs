using AlreLio.Api.Auth;
using AlreLio.Core.Storage;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints;

/// <summary>
/// Finds the stored material behind a download route and hands it to
/// <see cref="CertificateDownloadSupport"/>. A null result means there is nothing this caller may
/// download, and the routes answer 404.
/// </summary>
internal static class CertificateFileDownloadSupport
{
    public static async Task<IResult?> TryDownloadAgentRequestMaterialAsync(
        HttpContext ctx,
        Guid requestId,
        ICertificateStorageMaterialLoader materialLoader,
        ICertificatePersistenceService certificatePersistence,
        ICertificateCaStateService caStateService,
        ILogger logger,
        CancellationToken ct)
    {
        AgentIdentity? identity = AgentAuthorization.GetIdentity(ctx);
        if (identity == null)
            return Results.Unauthorized();

        CertificateEntity? material = await certificatePersistence.FindByRequestIdAsync(requestId, ct).ConfigureAwait(false);
        if (material == null
            || !await certificatePersistence.AgentMayAccessMaterialAsync(identity.ClientId, material, ct).ConfigureAwait(false))
            return null;

        // Material the CA reports as revoked is no longer handed out.
        if (await caStateService.IsCertificateRevokedAtCaAsync(material.Id, ct).ConfigureAwait(false))
            return null;

        CertificateInfo? info = await materialLoader
            .LoadFromStorageRelativePathAsync(material.PrimaryDNSName, material.StorageRelativePath, ct)
            .ConfigureAwait(false);
        if (info == null)
            return null;

        return await CertificateDownloadSupport.DownloadAsync(
            ctx,
            info,
            material.PrimaryDNSName,
            new CertificateDownloadSupport.DownloadOptions
            {
                CheckIfModifiedSince = true,
                KeySource = material.KeySource,
                Logger = logger
            },
            ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the files of the newest deployable certificate the client may see under the name.
    /// </summary>
    public static async Task<CertificateInfo?> ResolveLatestDownloadableAsync(
        Guid clientId,
        string primaryDNSName,
        ICertificateStorageMaterialLoader materialLoader,
        ICertificatePersistenceService certificatePersistence,
        CancellationToken ct)
    {
        CertificateEntity? material = await certificatePersistence
            .FindLatestDeployableForClientAsync(clientId, primaryDNSName, ct)
            .ConfigureAwait(false);
        if (material == null)
            return null;

        return await materialLoader
            .LoadFromStorageRelativePathAsync(material.PrimaryDNSName, material.StorageRelativePath, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The stored material's key source wins; the configured binding's applies when none is stored.
    /// </summary>
    public static CertificateKeySourceKind ResolveKeySource(
        CertificateEntity? material,
        CertificateKeySourceKind bindingKeySource) =>
        material?.KeySource ?? bindingKeySource;

    public static async Task<IResult?> TryDownloadManagementRequestMaterialAsync(
        HttpContext ctx,
        Guid requestId,
        ICertificateStorageMaterialLoader materialLoader,
        ICertificatePersistenceService certificatePersistence,
        ILogger logger,
        CertificateDownloadSupport.DownloadRequest? downloadRequest,
        CancellationToken ct)
    {
        CertificateEntity? material = await certificatePersistence.FindByRequestIdAsync(requestId, ct).ConfigureAwait(false);
        if (material == null)
            return null;

        CertificateInfo? info = await materialLoader
            .LoadFromStorageRelativePathAsync(material.PrimaryDNSName, material.StorageRelativePath, ct)
            .ConfigureAwait(false);
        if (info == null)
            return null;

        // Same options as the management download by name: a private key leaves only under an
        // export password.
        return await CertificateDownloadSupport.DownloadAsync(
            ctx,
            info,
            material.PrimaryDNSName,
            new CertificateDownloadSupport.DownloadOptions
            {
                KeySource = material.KeySource,
                RequirePrivateKeyExportPassword = true,
                Logger = logger,
                LogDownload = (type, name, size) => logger.LogInformation(
                    "Management download {Type} for {PrimaryDNSName} ({Size} bytes)", type, name, size)
            },
            downloadRequest,
            ct).ConfigureAwait(false);
    }
}
