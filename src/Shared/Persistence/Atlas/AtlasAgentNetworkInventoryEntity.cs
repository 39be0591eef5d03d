namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Latest normalized ambient network snapshot per agent.</summary>
public sealed class AtlasAgentNetworkInventoryEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// One latest snapshot per agent.
    /// </summary>
    public Guid IdAgent { get; set; }

    /// <summary>Full normalized payload JSON (subnets, egress, addresses blob).</summary>
    public string PayloadJson { get; set; } = "{}";

    /// <summary>
    /// Primary values are copied out of PayloadJson so they can be filtered without parsing it.
    /// </summary>
    public int? PrimaryAsn { get; set; }

    public string? PrimaryPublicIpv4 { get; set; }

    public string? PrimaryInterfaceIpv4 { get; set; }

    public string? PublicEgressIpv4 { get; set; }

    public string? GatewayIpv4 { get; set; }

    public DateTime CollectedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
