using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// JSON payload POSTed to the PKI server's DNS-01 hook. <c>action</c> is
/// <c>"present"</c> before the ACME CA verifies, or <c>"cleanup"</c> eventually.
/// The ACME CA supplies <c>domain</c> and <c>validation</c>.
/// </summary>
public sealed class AcmeDNS01HookRequest
{
    /// <summary>
    /// Empty defaults mean a missing JSON property deserialises to an empty string, never null.
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = "";

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "";

    /// <summary>
    /// Passed through as supplied by the ACME CA; nothing in this type checks or transforms it.
    /// </summary>
    [JsonPropertyName("validation")]
    public string Validation { get; set; } = "";
}
