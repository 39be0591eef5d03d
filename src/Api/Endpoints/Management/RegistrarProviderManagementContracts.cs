/*
 * Defines the management API's request shapes for registrar providers and maps between them, the
 * stored provider entity and the internal command records. The mapping methods copy fields across
 * by position without validating them.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Requests;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints.Management;

public sealed record UpdateRegistrarProviderManagementRequest(
    string Name,
    string ResellerUsername,
    string EnvironmentKind,
    string ServerAddress,
    string? ApiKey,
    bool UpdateCredential);

public sealed record TestRegistrarProviderRequest(
    string ProviderType,
    string ResellerUsername,
    string EnvironmentKind,
    string ServerAddress,
    string ApiKey,
    string? TestDnsName,
    Guid? ProviderId = null);

internal static class RegistrarProviderManagementMapping
{
    /// <summary>
    /// The provider type is written in its JSON string form, and the last value only reports
    /// whether an encrypted secret is linked, never the secret itself.
    /// </summary>
    internal static RegistrarProviderResponse ToResponse(AlreLio.Shared.Persistence.Catalogue.RegistrarProviderEntity entity) => new(
        entity.Id,
        RegistrarProviderTypeJsonConverter.ToJsonValue(entity.ProviderType),
        entity.Name,
        entity.ResellerUsername,
        entity.EnvironmentKind,
        entity.ServerAddress,
        entity.IdEncryptedSecret is not null);

    internal static CreateRegistrarProviderRequest ToCommand(
        CreateRegistrarProviderManagementRequest request) =>
        new(
            request.ProviderType,
            request.Name,
            request.ResellerUsername,
            request.EnvironmentKind,
            request.ServerAddress,
            request.ApiKey);

    /// <summary>
    /// ApiKey and UpdateCredential are passed on unchanged; this mapper does not check that a key
    /// is present when UpdateCredential is true.
    /// </summary>
    internal static UpdateRegistrarProviderRequest ToCommand(
        UpdateRegistrarProviderManagementRequest request) =>
        new(
            request.Name,
            request.ResellerUsername,
            request.EnvironmentKind,
            request.ServerAddress,
            request.ApiKey,
            request.UpdateCredential);
}
