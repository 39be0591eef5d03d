namespace AlreLio.Shared.Api.Atlas;

public sealed class CreateAtlasRegionRequest
{
    public required string Name { get; init; }

    public string? Code { get; init; }
}

public sealed class UpdateAtlasRegionRequest
{
    /// <summary>
    /// When null, the stored name is left unchanged.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// When null, the stored code is left unchanged. Send an empty string to clear.
    /// </summary>
    public string? Code { get; init; }
}

public sealed class AtlasRegionResponse
{
    public Guid Id { get; init; }

    public required string Name { get; init; }

    public string? Code { get; init; }
}
