/*
 * Converts DNS provider TSIG credentials between a single keyName:base64Secret string and a
 * separate key name plus Base64 secret. It produces the plaintext to store and, when a key name is
 * known, the value for the TsigKeyName column. ResolvePlaintextToStore serves creation, while
 * MergeTsigOnUpdate and MergeKeyNameOnly serve updates and fall back on the stored key name or the
 * previous decrypted credential. Each combined value is built by CombineKeyAndSecret and then
 * checked by DNSProviderValidation.ValidateTsigCredentialKeyNameFormat. Bad input raises
 * ArgumentException.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Persistence;

/// <summary>
/// Normalizes <c>DNSProvider</c> plaintext TSIG storage between combined <c>keyName:base64Secret</c> (BIND wire form)
/// and split columns (<c>TsigKeyName</c> + Base64 secret).
/// </summary>
public static class DNSProviderTsigCredential
{
    /// <summary>Split a combined decrypted value into key name and Base64 secret, or false if shape is wrong.</summary>
    public static bool TrySplitCombined(string? decryptedUtf8, out string keyName, out string secretBase64)
    {
        keyName = string.Empty;
        secretBase64 = string.Empty;
        if (string.IsNullOrWhiteSpace(decryptedUtf8))
            return false;

        var trimmed = decryptedUtf8.Trim();
        var colon = trimmed.IndexOf(':');
        // colon <= 0 rejects a missing colon or an empty key such as ":c2Vj", and colon >= Length
        // - 1 rejects a trailing colon, e.g. "k:" has length 2 and colon 1.
        if (colon <= 0 || colon >= trimmed.Length - 1)
            return false;

        var secret = trimmed[(colon + 1)..].Trim();
        try
        {
            // The decoded bytes are discarded because the call only proves the secret is Base64.
            // The out values are assigned after this check, so they remain empty when it returns
            // false.
            _ = Convert.FromBase64String(secret);
        }
        catch (FormatException)
        {
            return false;
        }

        // Both parts are trimmed around the colon, so "key : c2VjcmV0" splits into "key" and
        // "c2VjcmV0".
        keyName = trimmed[..colon].Trim();
        secretBase64 = secret;
        return keyName.Length > 0;
    }

    /// <summary>
    /// This only trims and joins the parts. Callers run the format validation on the result
    /// afterwards.
    /// </summary>
    public static string CombineKeyAndSecret(string keyName, string secretBase64)
    {
        var k = keyName.Trim();
        var s = secretBase64.Trim();
        return $"{k}:{s}";
    }

    /// <summary>
    /// Build plaintext to encrypt for storage, and optional <c>TsigKeyName</c> column value.
    /// </summary>
    public static string? ResolvePlaintextToStore(
        DNSProviderType type,
        string? tsigKeyNameFromRequest,
        string? credentialFromRequest,
        out string? tsigKeyNameForColumn)
    {
        tsigKeyNameForColumn = null;

        // A key name without a credential is an error whose message depends on the provider type.
        // With neither value there is nothing to store, which is signalled by null.
        if (string.IsNullOrWhiteSpace(credentialFromRequest))
        {
            if (!string.IsNullOrWhiteSpace(tsigKeyNameFromRequest))
            {
                if (type is DNSProviderType.Bind or DNSProviderType.Rfc2136)
                    throw new ArgumentException("Credential is required when TsigKeyName is set.");
                throw new ArgumentException("TsigKeyName is only supported for Bind and Rfc2136 providers.");
            }

            return null;
        }

        var cred = credentialFromRequest.Trim();
        var key = string.IsNullOrWhiteSpace(tsigKeyNameFromRequest) ? null : tsigKeyNameFromRequest.Trim();

        // Providers other than Bind and Rfc2136 store the trimmed credential unchanged and never
        // set a column value.
        if (type is not (DNSProviderType.Bind or DNSProviderType.Rfc2136))
        {
            if (key != null)
                throw new ArgumentException("TsigKeyName is only supported for Bind and Rfc2136 providers.");
            return cred;
        }

        if (key != null)
        {
            // With a separate key name, the credential must be a bare secret, because a colon
            // would supply the key name a second time.
            if (cred.IndexOf(':') >= 0)
                throw new ArgumentException(
                    "Use either TsigKeyName plus a Base64-only secret, or a single keyName:base64Secret credential, not both.");
            try
            {
                _ = Convert.FromBase64String(cred);
            }
            catch (FormatException ex)
            {
                throw new ArgumentException($"{type} TSIG secret must be valid Base64 when using TsigKeyName.", ex);
            }

            // For example, key "tsig-key" and secret "c2VjcmV0" store "tsig-key:c2VjcmV0", and
            // "tsig-key" goes to the column.
            var combined = CombineKeyAndSecret(key, cred);
            DNSProviderValidation.ValidateTsigCredentialKeyNameFormat(type, combined);
            tsigKeyNameForColumn = key;
            return combined;
        }

        // The credential already arrives in combined form. It is validated, and the column takes
        // the key name parsed out of it when the split succeeds.
        DNSProviderValidation.ValidateTsigCredentialKeyNameFormat(type, cred);
        if (TrySplitCombined(cred, out var keyName, out _))
            tsigKeyNameForColumn = keyName;
        return cred;
    }

    /// <summary>
    /// After API validation: merge update body TSIG fields with the previous decrypted credential when omitted.
    /// </summary>
    public static string MergeTsigOnUpdate(
        DNSProviderType type,
        string newCredentialTrimmed,
        string? requestKeyName,
        string? entityKeyName,
        string? decryptedPreviousCredential)
    {
        var requestKey = string.IsNullOrWhiteSpace(requestKeyName) ? null : requestKeyName.Trim();

        // The same either-or rule applies as at creation: a request key name together with a colon
        // in the credential is rejected.
        if (requestKey != null && newCredentialTrimmed.IndexOf(':') >= 0)
            throw new ArgumentException(
                "Use either TsigKeyName plus a Base64-only secret, or a single keyName:base64Secret credential, not both.");

        // A full keyName:base64Secret credential is taken as given, ignoring the stored key name
        // and the previous credential.
        if (newCredentialTrimmed.IndexOf(':') >= 0)
        {
            DNSProviderValidation.ValidateTsigCredentialKeyNameFormat(type, newCredentialTrimmed);
            return newCredentialTrimmed;
        }

        // From here the new credential is treated as a bare secret, so it must decode as Base64.
        try
        {
            _ = Convert.FromBase64String(newCredentialTrimmed);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException($"{type} TSIG secret must be valid Base64 when using split key and secret fields.", ex);
        }

        // The key name is taken from the request first, then from the entity's TsigKeyName column,
        // then from the key in the previous decrypted credential. For example, with no request
        // key, column "k1" and previous "k0:abc=", "k1" wins.
        var keyName = requestKey;
        if (keyName == null)
        {
            keyName = string.IsNullOrWhiteSpace(entityKeyName) ? null : entityKeyName.Trim();
            if (keyName == null && TrySplitCombined(decryptedPreviousCredential, out var previousKeyName, out _))
                keyName = previousKeyName;
        }

        if (string.IsNullOrEmpty(keyName))
            throw new ArgumentException($"{type} TSIG requires TsigKeyName (or include keyName in the credential as keyName:base64Secret).");

        var combined = CombineKeyAndSecret(keyName, newCredentialTrimmed);
        DNSProviderValidation.ValidateTsigCredentialKeyNameFormat(type, combined);
        return combined;
    }

    /// <summary>
    /// Update <c>TsigKeyName</c> only; keep decrypted secret from the previous plaintext (must already be combined form).
    /// </summary>
    public static string MergeKeyNameOnly(DNSProviderType type, string newKeyNameTrimmed, string decryptedCredential)
    {
        // Only the old secret is kept, and the previous key name is discarded in favour of
        // newKeyNameTrimmed.
        if (!TrySplitCombined(decryptedCredential, out _, out var secret))
            throw new ArgumentException("Stored credential is not in keyName:base64Secret form; replace the credential in one request.");

        var combined = CombineKeyAndSecret(newKeyNameTrimmed, secret);
        DNSProviderValidation.ValidateTsigCredentialKeyNameFormat(type, combined);
        return combined;
    }
}
