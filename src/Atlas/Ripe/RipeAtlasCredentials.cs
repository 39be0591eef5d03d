/*
 * Wraps a RIPE Atlas API key. Null, empty or whitespace input is rejected at construction, and the
 * key is stored trimmed.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasCredentials
{
    public RipeAtlasCredentials(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("RIPE Atlas API key is required.", nameof(apiKey));
        }

        ApiKey = apiKey.Trim();
    }

    public string ApiKey { get; }
}
