/*
 * Groups eight domain counts into one immutable record, compared by value rather than by
 * reference.
 */
namespace AlreLio.Shared.Persistence.Domain;

public sealed record DomainAttentionSummary(
    int TotalDomains,
    int NeedsAttention,
    int ExpiringSoon,
    int Expired,
    int TransferLockOff,
    int RegistrationLookupFailed,
    int DnssecIncomplete,
    int DnssecLookupFailed);
