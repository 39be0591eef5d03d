/*
 * Small internal JSON shapes: an ACME error problem document, an account status, and the stored
 * account-URL metadata file.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Acme.Protocol;

#pragma warning disable CA1812 // instantiated by System.Text.Json deserialization
internal sealed class AcmeProblemDetails
{
	[JsonPropertyName("type")]
	public string? Type { get; set; }

	[JsonPropertyName("detail")]
	public string? Detail { get; set; }

	[JsonPropertyName("status")]
	public int? Status { get; set; }
}

internal sealed class AcmeAccountResponse
{
	[JsonPropertyName("status")]
	public string? Status { get; set; }
}

internal sealed class AcmeAccountMetadataFile
{
	/// <summary>
	/// Defaults to an empty string, so a file without this field deserializes to "" instead of
	/// null.
	/// </summary>
	[JsonPropertyName("accountUrl")]
	public string AccountUrl { get; set; } = "";
}
#pragma warning restore CA1812
