/*
 * Carries the request bodies for creating and updating a PoP: a name, an optional region id, place
 * and declared coordinates.
 */
namespace AlreLio.Shared.Api.Atlas;

public sealed class CreateAtlasPopRequest
{
    public required string Name { get; init; }

    public Guid? IdAtlasRegion { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public double? DeclaredLatitude { get; init; }

    public double? DeclaredLongitude { get; init; }
}

public sealed class UpdateAtlasPopRequest
{
    /// <summary>
    /// Nullable here but required on CreateAtlasPopRequest, so an update may omit the name.
    /// </summary>
    public string? Name { get; init; }

    public Guid? IdAtlasRegion { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public double? DeclaredLatitude { get; init; }

    public double? DeclaredLongitude { get; init; }
}
