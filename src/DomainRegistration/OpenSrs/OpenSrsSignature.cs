/*
 * Computes the request signature: the lowercase hex MD5 of the body plus the API key, with the key
 * appended again and hashed a second time. Both inputs must be non-empty.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlreLio.DomainRegistration.OpenSrs;

public static class OpenSrsSignature
{
    public static string Compute(string xmlBody, string apiKey)
    {
        if (string.IsNullOrEmpty(xmlBody))
        {
            throw new ArgumentException("xmlBody is required.", nameof(xmlBody));
        }

        if (string.IsNullOrEmpty(apiKey))
        {
            throw new ArgumentException("apiKey is required.", nameof(apiKey));
        }

        // The inner hash is 32 hex characters, so the outer hash covers those characters followed
        // by the key.
        return Md5Hex(Md5Hex(xmlBody + apiKey) + apiKey);
    }

    private static string Md5Hex(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
