/*
 * Signals that a registration lookup could not be completed, with a fixed retry-later message and
 * an optional inner cause.
 */
namespace AlreLio.DomainRegistration;

public sealed class RegistrationLookupFailedException : Exception
{
    public RegistrationLookupFailedException()
        : base("Registration lookup could not be completed. Try again later.")
    {
    }

    public RegistrationLookupFailedException(Exception inner)
        : base("Registration lookup could not be completed. Try again later.", inner)
    {
    }
}
