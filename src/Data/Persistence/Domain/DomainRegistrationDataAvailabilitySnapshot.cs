namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Which registration fields are present for a domain, as computed by
/// <see cref="DomainRegistrationDataAvailability"/>.
/// </summary>
public sealed record DomainRegistrationDataAvailabilitySnapshot(
    bool IsMonitored,
    bool HasRegistrar,
    bool HasExpiry,
    bool HasTransferLock,
    bool HasRegistrant,
    bool HasAdministrativeContact,
    bool HasTechnicalContact);
