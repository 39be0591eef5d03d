/*
 * Signals that the registry holds no registration record for the domain, with a fixed message and
 * an optional inner cause.
 */
namespace AlreLio.DomainRegistration;

public sealed class RegistrationLookupNotFoundException : Exception
{
    public RegistrationLookupNotFoundException()
        : base("No registration record was found for this domain.")
    {
    }

    public RegistrationLookupNotFoundException(Exception inner)
        : base("No registration record was found for this domain.", inner)
    {
    }
}
