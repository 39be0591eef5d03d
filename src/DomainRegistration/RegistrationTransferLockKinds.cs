namespace AlreLio.DomainRegistration;

/// <summary>Provider-neutral registry lock labels used for persisted transfer lock values.</summary>
public static class RegistrationTransferLockKinds
{
    public const string On = "on";

    public const string Off = "off";

    /// <summary>
    /// Unknown means the state could not be read, while Unsupported means the TLD has no transfer
    /// lock.
    /// </summary>
    public const string Unknown = "unknown";

    public const string Unsupported = "unsupported";
}
