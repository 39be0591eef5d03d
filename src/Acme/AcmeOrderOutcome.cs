/*
 * Reports issuance success, or failure with a message; the order client turns caught exceptions
 * into Fail instead of throwing.
 */
namespace AlreLio.Acme;

/// <summary>
/// In-process ACME issuance result.
/// </summary>
public sealed class AcmeOrderOutcome
{
	public bool Succeeded { get; init; }

	public string? ErrorMessage { get; init; }

	public static AcmeOrderOutcome Ok() => new() { Succeeded = true };

	public static AcmeOrderOutcome Fail(string message) => new() { Succeeded = false, ErrorMessage = message };
}
