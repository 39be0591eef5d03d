/*
 * JSON shapes for the ACME directory, order, authorization, identifier and challenge objects,
 * mapped by System.Text.Json through their JsonPropertyName names. Every property is nullable, so
 * a field the server omits stays null and callers must check it, as the order client does for
 * finalize and certificate.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Acme.Protocol;

public sealed class AcmeDirectoryResponse
{
	[JsonPropertyName("newNonce")]
	public string? NewNonce { get; set; }

	[JsonPropertyName("newAccount")]
	public string? NewAccount { get; set; }

	[JsonPropertyName("newOrder")]
	public string? NewOrder { get; set; }

	[JsonPropertyName("revokeCert")]
	public string? RevokeCert { get; set; }
}

public sealed class AcmeOrderResponse
{
	/// <summary>
	/// Holds the server's status string as sent, such as pending, ready, processing, valid or
	/// invalid; nothing here maps it to an enum.
	/// </summary>
	[JsonPropertyName("status")]
	public string? Status { get; set; }

	[JsonPropertyName("authorizations")]
	public List<string>? Authorizations { get; set; }

	[JsonPropertyName("finalize")]
	public string? Finalize { get; set; }

	/// <summary>
	/// Read only from the order fetched after WaitForOrderReadyAsync, not from the order first
	/// created.
	/// </summary>
	[JsonPropertyName("certificate")]
	public string? Certificate { get; set; }
}

public sealed class AcmeAuthorizationResponse
{
	[JsonPropertyName("status")]
	public string? Status { get; set; }

	[JsonPropertyName("identifier")]
	public AcmeIdentifier? Identifier { get; set; }

	[JsonPropertyName("challenges")]
	public List<AcmeChallenge>? Challenges { get; set; }
}

public sealed class AcmeIdentifier
{
	[JsonPropertyName("type")]
	public string? Type { get; set; }

	[JsonPropertyName("value")]
	public string? Value { get; set; }
}

public sealed class AcmeChallenge
{
	[JsonPropertyName("type")]
	public string? Type { get; set; }

	[JsonPropertyName("url")]
	public string? Url { get; set; }

	/// <summary>
	/// Combined with the account key thumbprint in ComputeDNS01TxtValue to form the TXT record
	/// value.
	/// </summary>
	[JsonPropertyName("token")]
	public string? Token { get; set; }

	[JsonPropertyName("status")]
	public string? Status { get; set; }
}
