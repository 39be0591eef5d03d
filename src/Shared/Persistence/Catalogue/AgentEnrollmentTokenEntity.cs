/*
 * Records one enrollment token for an agent as a TokenHash, with creation and expiry times and a
 * nullable consumption time.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentEnrollmentTokenEntity
{
    public Guid Id { get; set; }

    public Guid IdAgent { get; set; }

    public AgentEntity Agent { get; set; } = null!;

    public string TokenHash { get; set; } = string.Empty;

    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? ConsumedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
