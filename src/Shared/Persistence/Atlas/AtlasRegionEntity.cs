namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Logical Atlas region row referenced by optional <see cref="AtlasPopEntity.IdAtlasRegion"/>.</summary>
public sealed class AtlasRegionEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Optional short code alongside the required Name.
    /// </summary>
    public string? Code { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
