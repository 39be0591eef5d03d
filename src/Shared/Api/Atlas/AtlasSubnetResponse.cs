/*
 * A request to add a subnet prefix under a POP, and the stored subnet returned with its own id.
 */
namespace AlreLio.Shared.Api.Atlas;

public sealed class CreateAtlasSubnetRequest
{
    public required Guid IdAtlasPop { get; init; }

    public required string Prefix { get; init; }
}

public sealed class AtlasSubnetResponse
{
    public Guid Id { get; init; }

    public Guid IdAtlasPop { get; init; }

    public required string Prefix { get; init; }
}
