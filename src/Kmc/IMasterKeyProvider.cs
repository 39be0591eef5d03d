namespace AlreLio.Kmc;

/// <summary>
/// Supplies the 256-bit master key used to derive tenant keys. Production builds SHOULD use a binary
/// bound to TPM (e.g. PKCS#11 / BitLocker / vTPM); <see cref="StubTpmMasterKeyProvider"/> is for local development only.
/// </summary>
public interface IMasterKeyProvider
{
    /// <summary>Returns a copy of the 32-byte master key, or <c>null</c> if unavailable.</summary>
    byte[]? TryGetMasterKey();
}
