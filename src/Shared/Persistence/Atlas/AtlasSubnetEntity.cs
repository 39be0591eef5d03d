namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Declared atlas subnet prefix for geography rollups.</summary>
public sealed class AtlasSubnetEntity
{
    public Guid Id { get; set; }

    public Guid IdAtlasPop { get; set; }

    /// <summary>
    /// Prefix in text form; each subnet belongs to exactly one PoP.
    /// </summary>
    public string Prefix { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
