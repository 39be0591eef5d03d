/*
 * Stores the registration state of one DNS domain, with status kinds and check bookkeeping.
 */
namespace AlreLio.Shared.Persistence.Domain
{
    /// <summary>
    /// DomainRegistrationLookupErrors treats a last check with no next check and a blank error as
    /// an unsupported registration state.
    /// </summary>
    public sealed record DomainRegistrationState(
        Guid Id,
        Guid IdDNSDomain,
        string DNSName,
        string? RegistrarName,
        DateTime? ExpiresAtUtc,
        string? TransferLockKind,
        IReadOnlyList<DomainRegistrationContactSnapshot> Contacts,
        IReadOnlyList<string> StatusKinds,
        Guid? ContactsChangedAlarmId,
        DateTime? LastCheckedAtUtc,
        string? LastCheckError,
        DateTime? NextCheckAtUtc);
}
