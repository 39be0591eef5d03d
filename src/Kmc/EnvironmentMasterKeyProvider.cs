namespace AlreLio.Kmc;

/// <summary>
/// Loads the KMC master key from <c>KMC_MASTER_KEY_BASE64</c> (recommended for automated tests).
/// </summary>
public sealed class EnvironmentMasterKeyProvider : IMasterKeyProvider
{
    public const string Base64EnvVar = "KMC_MASTER_KEY_BASE64";

    public byte[]? TryGetMasterKey()
    {
        var b64 = Environment.GetEnvironmentVariable(Base64EnvVar);
        if (string.IsNullOrWhiteSpace(b64))
            return null;

        // Throws FormatException on malformed base64; a wrong length throws instead of returning
        // null, so a misconfigured variable is never silently skipped.
        var bytes = Convert.FromBase64String(b64.Trim());
        if (bytes.Length != 32)
            throw new InvalidOperationException("KMC_MASTER_KEY_BASE64 must decode to exactly 32 bytes.");

        return bytes;
    }
}
