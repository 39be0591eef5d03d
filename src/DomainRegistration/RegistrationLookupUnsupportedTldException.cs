/*
 * Signals that registration lookup is not offered for the domain's TLD; the fixed message is also
 * exposed as MessageText.
 */
namespace AlreLio.DomainRegistration;

public sealed class RegistrationLookupUnsupportedTldException : Exception
{
    public const string MessageText = "Registration lookup is not available for this TLD.";

    public RegistrationLookupUnsupportedTldException()
        : base(MessageText)
    {
    }

    public RegistrationLookupUnsupportedTldException(Exception inner)
        : base(MessageText, inner)
    {
    }
}
