/*
 * Record holding a total domain count and five per-category counts.
 */
namespace AlreLio.Shared.Persistence.Domain;

public sealed record DomainRegistrationAttentionSummary(
    int TotalDomains,
    int NeedsAttention,
    int ExpiringSoon,
    int Expired,
    int TransferLockOff,
    int LookupFailed);
